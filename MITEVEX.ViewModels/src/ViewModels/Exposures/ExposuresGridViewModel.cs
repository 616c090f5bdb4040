/*
 * Builds and owns the exposures data grid that the document and widget views display. The
 * constructor wires a chain of filters, export columns and a CSV dialog onto the grid. A single
 * dust object both filters rows and backs the header toggle. InitializeAsync loads the saved
 * layout under TableConfigId, connects the grid to the DTO cache and turns on auto-save. StopAsync
 * tears these down, so it should follow InitializeAsync.
 */
using System.Runtime.Serialization;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;

namespace MITEVEX.ViewModels.ViewModels.Exposures;

[DataContract]
public class ExposuresGridViewModel : GridViewModelBase, IDockableContent
{
    /// <summary>
    /// This ID is serialized with the view model, so a restored instance reloads and saves the same
    /// grid configuration. A fresh instance gets a new GUID and starts with no saved layout.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();
    
    private readonly ExposuresDTOSource _provider;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    /// <summary>
    /// Stays null until InitializeAsync runs. The null-conditional in StopAsync covers a stop that
    /// comes without a prior initialize.
    /// </summary>
    private IDisposable? _autoSaveDisposable;
    /// <summary>
    /// Shared by the row filter and the header toggle, so flipping the toggle re-runs this grid's
    /// filter through ReevaluateFilter.
    /// </summary>
    private HideDustObservableObject<SWExposureDTO> _hideDustObservableObject;

    public const string Header = "Exposures";
    public const string IconKey = "iconExposures";

    public ExposuresGridViewModel(
        ExposuresDTOSource dtoSource,
        DataGridConfigurationManager dataGridConfigurationManager,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource)
    {
        _provider = dtoSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _hideDustObservableObject = new HideDustObservableObject<SWExposureDTO>(x => x.Effective_Exposure_UC);

        // Zero rows are dropped before any user filter runs. Only Position rows get a side:
        // negative EE_FromPositions is Short, zero or more is Long, and other rows count as Both.
        // The coin filter weighs coins by EE_FromNAV_UC (null read as 0); classification is also
        // filtered on its own.
        DataGrid = SWExposureGridMetadata.CreateDataGrid()
            .WithPrefilter(x => x.IsNonZero())
            .WithFilter(_hideDustObservableObject.IsAboveDustLevel, _hideDustObservableObject.ReevaluateFilter)
            .WithAccountsFilter(apiKeyWithExchangeSource, x => x.ApiKeyUniqueId)
            .WithSideFilter(x => x is {DataType: SWDataType.Position } ? x.EE_FromPositions < 0 ? PositionSide.Short : PositionSide.Long : PositionSide.Both, "Position Side")                
            .WithCoinFilter(x => x.Underlying, x => x.Coin, x => x.Classification, x => x.EE_FromNAV_UC.GetValueOrDefault())
            .WithClassificationFilter(x => x.Classification, null)
            .WithDataTypeFilter(x => x.DataType)
            .WithColumnChooser()
            .WithExportableColumns([
                SWExposureGridMetadata.Columns.Exchange,
                SWExposureGridMetadata.Columns.SymbolSW,
                SWExposureGridMetadata.Columns.Site,
                SWExposureGridMetadata.Columns.Coin,
                SWExposureGridMetadata.Columns.DataType,
                SWExposureGridMetadata.Columns.Classification,
                SWExposureGridMetadata.Columns.EffectiveExposure,
                SWExposureGridMetadata.Columns.EeFromWalletBalance,
                SWExposureGridMetadata.Columns.EEFromNav,
                SWExposureGridMetadata.Columns.EeFromUPnL,
                SWExposureGridMetadata.Columns.EeFromWalletBalanceUC,
                SWExposureGridMetadata.Columns.EEFromUPnLUc,
                SWExposureGridMetadata.Columns.EeFromNavUc,
                SWExposureGridMetadata.Columns.EeFromPositions,
                SWExposureGridMetadata.Columns.EeFromPositionsUc,
                SWExposureGridMetadata.Columns.EffectiveExposureUc,
                ])
            .WithCsvExportDialog(GetExportPathAsync);

        // The header is given the same dust object that drives the filter above.
        DataGrid.HeaderContent = new ExposuresTableHeaderViewModel(_hideDustObservableObject);
    }

    public Task InitializeAsync()
    {
        // The saved configuration is loaded before the grid is connected to the cache. Auto-save
        // is subscribed only after that load.
        DataGrid
            .LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
            .Connect(_provider.Cache);
        // The returned subscription is kept so StopAsync can end auto-saving.
        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);
        return Task.CompletedTask;
    }

    /// <summary>
    /// No start-up work is needed; all wiring happens in InitializeAsync.
    /// </summary>
    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync()
    {
        // Auto-save is stopped first, then the dust filter, then the grid, and last the header if
        // it implements IDisposable.
        _autoSaveDisposable?.Dispose();
        _hideDustObservableObject.Dispose();
        DataGrid.Dispose();
        if (DataGrid.HeaderContent is IDisposable dispHeader)
            dispHeader.Dispose();

        return Task.CompletedTask;
    }

    /// <summary>
    /// The grid is keyed by int and wraps each SWExposureDTO in a SWExposureDTOViewModel.
    /// </summary>
    public DataGridViewModel<SWExposureDTO, int, SWExposureDTOViewModel> DataGrid { get;  }
    
    protected override DataGridViewModel DataGridBase => DataGrid;
}
