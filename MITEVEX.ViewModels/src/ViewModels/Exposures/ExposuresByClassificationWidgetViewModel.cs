/*
 * Dashboard widget that shows the exposures grid in a fixed, read-only layout: rows are grouped by
 * classification and then coin, only a short set of exposure columns is listed, and rows are
 * ordered by percentage of effective exposure, largest first. The grid's own header and toolbox
 * are hidden, and an exposures header with a dust toggle is shown in their place.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public class ExposuresByClassificationWidgetViewModel : WidgetViewModel<ExposuresGridViewModel>
{
    public ExposuresByClassificationWidgetViewModel(ExposuresGridViewModel exposures)
        : base(exposures, Header)
    {
        // The header's dust toggle is a new instance keyed on Effective_Exposure_UC, created here
        // rather than taken from ExposuresGridViewModel.
        HeaderContent = new ExposuresTableHeaderViewModel(new HideDustObservableObject<SWExposureDTO>(x => x.Effective_Exposure_UC));
        DisableGridConfiguration = true;
    }

    public const string Header = "Exposure by Classification";

    protected override async Task OnInitialized()
    {
        // The visible columns include Exchange but not Classification or Coin, since those two are
        // the group levels. The sort puts rows of 40%, 10% and 25% in the order 40, 25, 10.
        Content.DataGrid
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
            })
            .WithColumns(SWExposureGridMetadata.Columns.All, [
                SWExposureGridMetadata.Columns.Exchange,
                SWExposureGridMetadata.Columns.Perc_EE,
                SWExposureGridMetadata.Columns.EffectiveExposureUc,
                SWExposureGridMetadata.Columns.EeFromPositionsUc,
                SWExposureGridMetadata.Columns.EeFromNavUc,
                SWExposureGridMetadata.Columns.EeFromWalletBalanceUC,
                SWExposureGridMetadata.Columns.EEFromUPnLUc,
                ])
            .WithGroups([SWExposureGridMetadata.Columns.Classification, SWExposureGridMetadata.Columns.Coin])
            .WithSort((SWExposureGridMetadata.Columns.Perc_EE, global::System.ComponentModel.ListSortDirection.Descending));

        // The layout is applied before base initialization runs.
        await base.OnInitialized();
    }
}
