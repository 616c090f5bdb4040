/*
 * Wraps the buffer view model as a dashboard widget titled Buffers. On initialization it gives the
 * grid a compact layout without header or toolbox and passes the full buffer status column set
 * together with its visible subset.
 */
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.Buffers
{
    public class BufferNannyWidgetViewModel : WidgetViewModel<BufferNannyViewModel>
    {
        public const string Header = "Buffers";
        public BufferNannyWidgetViewModel(BufferNannyViewModel content) : base(content, Header)
        {
        }

        protected override async Task OnInitialized()
        {
            Content.DataGrid
               .Configure(x =>
               {
                   x.ShowHeader = false;
                   x.ShowToolbox = false;
                   x.IsRowSmall = true;
               })
               .WithColumns(BufferStatusGridMetaData.Columns.All,
                            BufferStatusGridMetaData.Columns.Visible);

            // The grid is configured before the base initialization runs.
            await base.OnInitialized();
        }
    }
}
