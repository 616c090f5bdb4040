/*
 * Dashboard widget that shows the exposures grid grouped by exchange and then coin. Each row is
 * labelled by symbol exchange, and rows are sorted by percentage of effective exposure, largest
 * first. The grid's own header and toolbox are hidden, and an exposures header with its own dust
 * toggle is shown instead.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public class ExposuresByExchangeWidgetViewModel : WidgetViewModel<ExposuresGridViewModel>
{
    public ExposuresByExchangeWidgetViewModel(ExposuresGridViewModel exposures)
        : base(exposures, Header)
    {
        // The toggle instance is built here and keyed on Effective_Exposure_UC. It is a separate
        // object from the filter created inside ExposuresGridViewModel.
        HeaderContent = new ExposuresTableHeaderViewModel(new HideDustObservableObject<SWExposureDTO>(x => x.Effective_Exposure_UC));
        DisableGridConfiguration = true;
    }

    public const string Header = "Exposure by Exchange";

    protected override async Task OnInitialized()
    {
        // Only the layout differs from the classification widget: SymbolExchange replaces Exchange
        // as a column, because Exchange is now the outer group.
        Content.DataGrid
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
            })
            .WithColumns(SWExposureGridMetadata.Columns.All, [
                SWExposureGridMetadata.Columns.SymbolExchange,
                SWExposureGridMetadata.Columns.Perc_EE,
                SWExposureGridMetadata.Columns.EffectiveExposureUc,
                SWExposureGridMetadata.Columns.EeFromPositionsUc,
                SWExposureGridMetadata.Columns.EeFromNavUc,
                SWExposureGridMetadata.Columns.EeFromWalletBalanceUC,
                SWExposureGridMetadata.Columns.EEFromUPnLUc,
                ])
            .WithGroups([SWExposureGridMetadata.Columns.Exchange, SWExposureGridMetadata.Columns.Coin])
            .WithSort((SWExposureGridMetadata.Columns.Perc_EE, global::System.ComponentModel.ListSortDirection.Descending));

        // The grid is configured before base initialization runs.
        await base.OnInitialized();
    }
}
