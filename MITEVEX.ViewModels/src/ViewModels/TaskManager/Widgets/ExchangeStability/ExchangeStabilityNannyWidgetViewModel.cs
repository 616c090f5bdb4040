/*
 * Wraps the exchange stability view model as a dashboard widget titled Exchange Stability. On
 * initialization it gives the grid a compact layout without header or toolbox, a chosen set of
 * columns and a descending sort by exchange name, all before the base initialization runs.
 */
using System.ComponentModel;
using System.Threading.Tasks;
using MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.DTO.Public;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.ExchangeStability
{
    public class ExchangeStabilityNannyWidgetViewModel : WidgetViewModel<ExchangeStabilityNannyViewModel>
    {
        public const string Header = "Exchange Stability";
        public ExchangeStabilityNannyWidgetViewModel(ExchangeStabilityNannyViewModel content) : base(content, Header)
        {
        }

        protected override Task OnInitialized()
        {
            // The full column set is passed first and the columns to show after it, as in the
            // buffer widget; Id and Site are in the full set but not in the second list.
            Content.DataGrid
               .Configure(x =>
               {
                   x.ShowHeader = false;
                   x.ShowToolbox = false;
                   x.IsRowSmall = true;
               })
               .WithColumns(BobInfoDTOGridMetaData.Columns.All
                               ,BobInfoDTOGridMetaData.Columns.ExchangeName
                               ,BobInfoDTOGridMetaData.Columns.PublicDataIsStable
                               ,BobInfoDTOGridMetaData.Columns.PublicRestDataIsStable
                               ,BobInfoDTOGridMetaData.Columns.PublicSocketDataIsStable
                               ,BobInfoDTOGridMetaData.Columns.PublicRestDataStabilityChangedUTC
                               ,BobInfoDTOGridMetaData.Columns.PublicSocketDataStabilityChangedUTC);
               
               Content.DataGrid.WithSort((BobInfoDTOGridMetaData.Columns.ExchangeName, ListSortDirection.Descending));

            // The base task is returned directly rather than awaited, because this method is not
            // declared async.
            return base.OnInitialized();
        }
    }
}
