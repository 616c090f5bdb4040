/*
 * Compact dashboard widget over the exposures grid that publishes row selection through
 * InstrumentSelectionService. Its layout is fixed: the header and toolbox are hidden, and users
 * cannot rearrange or regroup columns. The grid is still grouped by classification and then coin,
 * shows symbol and exchange with the exposure columns, and sorts by percentage of effective
 * exposure, largest first. The header shows a dust toggle built in this constructor.
 */
using System;
using MITEVEX.Models.DTO.Private;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

public class ExposuresWidgetViewModel : InstrumentAwareWidgetViewModel<ExposuresGridViewModel>
{
    public ExposuresWidgetViewModel(
        IServiceProvider provider, 
        ExposuresGridViewModel exposures,
        InstrumentSelectionService instrumentSelection)
        : base(provider, exposures, instrumentSelection, Header)
    {
        // Selection is published outward, while the link-state overlay is turned off.
        PublishSelection = true;
        EnableLinkStateOverlay = false;

        // A new toggle keyed on Effective_Exposure_UC. It is not the instance that
        // ExposuresGridViewModel passes to its filter.
        var hideDust = new HideDustObservableObject<SWExposureDTO>(x => x.Effective_Exposure_UC);
        HeaderContent = new ExposuresTableHeaderViewModel(hideDust);
    }

    public const string Header = "Exposures";

    protected override async Task OnInitialized()
    {
        // Disabling user arrangement and grouping does not stop the code from setting groups
        // below, so the Classification-then-Coin grouping still applies.
        Content.DataGrid
            .Configure(x =>
            {
                x.ShowHeader = false;
                x.ShowToolbox = false;
                x.UserCanArrangeColumns = false;
                x.UserCanGroupColumns = false;
            })
            .WithColumns(SWExposureGridMetadata.Columns.All, [
                SWExposureGridMetadata.Columns.SymbolSW,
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
