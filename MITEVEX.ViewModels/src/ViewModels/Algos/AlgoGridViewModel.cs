/*
 * Shows algo representations from AlgoProvider's cache in a virtualized data grid with account,
 * coin and side filters, a column chooser and CSV export, and adds or removes the instruments
 * traded by given algos to or from the favourites service. The constructor builds the grid and
 * keeps the services that ConfigureRow hands to each row view model. InitializeAsync loads the
 * saved layout under TableConfigId, connects the cache and starts auto-saving; StopAsync undoes
 * this. TableConfigId is a Guid passed by value, so changing it after InitializeAsync does not
 * affect the configuration already loaded or being auto-saved.
 */
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using System.Runtime.Serialization;
using System.Windows.Input;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Algos;

/// <summary>
/// Among the members shown, only TableConfigId is marked as a data member, so it is the only state
/// this type serializes.
/// </summary>
[DataContract]
public class AlgoGridViewModel
    : GridViewModelBase, IDockableContent, ICanRequestToTrade
{
    private readonly OrdersDTOSource _dtoSource;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    private readonly IBufferManager _bufferManager;
    private readonly IClassificationHelper _classificationHelper;
    private readonly UIAutomationRepresentationSource _automationProvider;
    private readonly ITabManager _tabManager;
    private IDiagnosticTool _diagnosticTool;
    /// <summary>
    /// Null until InitializeAsync runs; StopAsync disposes it only if it was set.
    /// </summary>
    private IDisposable? _autoSaveDisposable;

    /// <summary>
    /// Each new instance gets a fresh Guid; deserialization or SetTableId replaces it so the grid
    /// layout is loaded from and saved under that id.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();

    public AlgoGridViewModel(
        UIAlgoRepresentationSource algoProvider,
        OrdersDTOSource dtoSource,
        DataGridConfigurationManager dataGridConfigurationManager,
        IBufferManager bufferManager,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource,
        IClassificationHelper classificationHelper,
        UIAutomationRepresentationSource automationProvider,
        ITabManager tabManager,
        IDiagnosticTool diagnosticTool)
    {
        AlgoProvider = algoProvider;
        _tabManager = tabManager;
        _dtoSource = dtoSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;
        _bufferManager = bufferManager;
        _classificationHelper = classificationHelper;
        _automationProvider = automationProvider;
        _diagnosticTool = diagnosticTool;

        // The coin filter keys and labels rows by SWDisplayBaseCurrency, or by BaseCurrency when
        // that is blank. For example, "  " and "BTC" give "BTC". Classification always uses
        // BaseCurrency, or an empty string when it is null. A null TotalOrderVolumeUser counts as
        // 0.
        DataGrid = UIAlgoRepresentationGridMetadata.CreateDataGrid()
            .ConfigureRow(ConfigureRow)
            .WithAccountsFilter(
                apiKeyWithExchangeSource,
                x => x.ApiKeyUniqueId)
            .WithCoinFilter(
                x => string.IsNullOrWhiteSpace(x.SWDisplayBaseCurrency)
                    ? x.BaseCurrency : x.SWDisplayBaseCurrency,
                x => string.IsNullOrWhiteSpace(x.SWDisplayBaseCurrency)
                    ? x.BaseCurrency : x.SWDisplayBaseCurrency,
                x => classificationHelper.GetCoinClassification(x.BaseCurrency ?? string.Empty),
                x => x.TotalOrderVolumeUser ?? 0,
                "Base Currency")
            .WithSideFilter(x => MapOrderSide(x.OrderSide), "Algo Side")
            .WithColumnChooser()
            .WithExportableColumns([
                UIAlgoRepresentationGridMetadata.Columns.AlgoGuid,
                UIAlgoRepresentationGridMetadata.Columns.Exchange,
                UIAlgoRepresentationGridMetadata.Columns.AccountName,
                UIAlgoRepresentationGridMetadata.Columns.SymbolExchange,
                UIAlgoRepresentationGridMetadata.Columns.SymbolSW,
                UIAlgoRepresentationGridMetadata.Columns.InstrumentKind,
                UIAlgoRepresentationGridMetadata.Columns.AlgoName,
                UIAlgoRepresentationGridMetadata.Columns.OrderSide,
                UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolume,
                UIAlgoRepresentationGridMetadata.Columns.TotalOrderVolumeUser,
                UIAlgoRepresentationGridMetadata.Columns.VolumePlaced,
                UIAlgoRepresentationGridMetadata.Columns.FilledQuantity,
                UIAlgoRepresentationGridMetadata.Columns.FilledQuantityUser,
                UIAlgoRepresentationGridMetadata.Columns.AverageExecutionPrice,
                UIAlgoRepresentationGridMetadata.Columns.FilledPercentage,
                UIAlgoRepresentationGridMetadata.Columns.LastKnownState,
                UIAlgoRepresentationGridMetadata.Columns.DisplayState,
                UIAlgoRepresentationGridMetadata.Columns.StartTime,
                UIAlgoRepresentationGridMetadata.Columns.EndTime,
                UIAlgoRepresentationGridMetadata.Columns.Archived,
                UIAlgoRepresentationGridMetadata.Columns.ArrivalPrice,
                UIAlgoRepresentationGridMetadata.Columns.ArrivalSlippageBps,
                UIAlgoRepresentationGridMetadata.Columns.SweepPrice,
                UIAlgoRepresentationGridMetadata.Columns.SweepSlippageBps,
                UIAlgoRepresentationGridMetadata.Columns.MarketVWAP,
                UIAlgoRepresentationGridMetadata.Columns.VwapSlippageBps,
                UIAlgoRepresentationGridMetadata.Columns.MarketTWAP,
                UIAlgoRepresentationGridMetadata.Columns.TwapSlippageBps,
                UIAlgoRepresentationGridMetadata.Columns.ExchangeFeesUser,
                UIAlgoRepresentationGridMetadata.Columns.ExchangeFeesBps,
                UIAlgoRepresentationGridMetadata.Columns.MakerPercentage,
                UIAlgoRepresentationGridMetadata.Columns.ParticipationRate,
                UIAlgoRepresentationGridMetadata.Columns.BaseCurrency,
                UIAlgoRepresentationGridMetadata.Columns.SWDisplayBaseCurrency,
                UIAlgoRepresentationGridMetadata.Columns.QuoteCurrency,
                UIAlgoRepresentationGridMetadata.Columns.ExchangeCurrency,
                UIAlgoRepresentationGridMetadata.Columns.StopReason,
                UIAlgoRepresentationGridMetadata.Columns.ApiKeyUniqueId,
                UIAlgoRepresentationGridMetadata.Columns.IsHistorical,
                UIAlgoRepresentationGridMetadata.Columns.HadUnfilledOrders,
                UIAlgoRepresentationGridMetadata.Columns.CreationTime])
            .WithCsvExportDialog(GetExportPathAsync);
    }

    public DataGridViewModel<UIAlgoRepresentation, Guid, UIAlgoRepresentationViewModel> DataGrid { get; }
    protected override DataGridViewModel DataGridBase => DataGrid;
    public UIAlgoRepresentationSource AlgoProvider { get; }

    /// <summary>
    /// The grid calls this for row view models. It passes this grid as the parent, plus the shared
    /// services, so each row can act on its own.
    /// </summary>
    private void ConfigureRow(UIAlgoRepresentationViewModel x)
    {
        x.SetServices(
            this,
            _dtoSource,
            _dataGridConfigurationManager,
            _bufferManager,
            _classificationHelper,
            _automationProvider,
            _tabManager,
            _diagnosticTool);
    }

    /// <summary>
    /// Folds the six directional order sides onto two position sides for the side filter. For
    /// example, Bid and MarketLong give Long, and Ask gives Short. Any other value, and null, gives
    /// null, so such a row has no side.
    /// </summary>
    private static PositionSide? MapOrderSide(OrderSide? orderSide)
    {
        return orderSide switch
        {
            OrderSide.Long => PositionSide.Long,
            OrderSide.Bid => PositionSide.Long,
            OrderSide.MarketLong => PositionSide.Long,
            OrderSide.Short => PositionSide.Short,
            OrderSide.Ask => PositionSide.Short,
            OrderSide.MarketShort => PositionSide.Short,
            _ => null
        };
    }

    /// <summary>
    /// Resolves each algo's instrument concurrently through the exchange data for its key's
    /// exchange and site. Task.WhenAll keeps the input order, and its result array holds one entry
    /// per algo.
    /// </summary>
    public async Task AddFavourites(List<ISessionAlgo> algos)
    {
        var instruments = await Task.WhenAll(algos.Select(async x =>
        {
            ExecutionAlgoParameters algoData = x.GetParamsBase();
            // An algo with no API key cannot be tied to an exchange, so it yields null and is
            // dropped below.
            if (algoData.ApiKeyDTO == null)
                return null;
            var bob = await Subway.GetBob(
                algoData.ApiKeyDTO.ExchangeName,
                algoData.ApiKeyDTO.Site,
                true).ConfigureAwait(false);
            // A symbol that the exchange data does not know also yields null instead of throwing.
            return bob.TryGetSWInstrument(algoData.SymbolSW, out SWInstrumentDTO item) ? item : null;
        }));

        // Drops the nulls and keeps one DTO per HashCode, so two algos on the same instrument add
        // it only once.
        var instrumentDTOs = instruments?
            .Where(x => x != null)
            .DistinctBy(x => x.HashCode)
            .ToList() ?? [];

        await FavouriteInstrumentsService.AddFavourites(instrumentDTOs);
    }

    /// <summary>
    /// Unlike AddFavourites, this does no lookup. It computes each instrument hash straight from
    /// exchange, site and symbol, and removes favourites by hash.
    /// </summary>
    public Task RemoveFavourites(List<ISessionAlgo> algos)
    {
        // A set, so algos sharing an instrument give one hash. An empty or key-less list passes an
        // empty set.
        var hashCodes = new HashSet<int>();

        foreach (var algo in algos)
        {
            ExecutionAlgoParameters algoData = algo.GetParamsBase();
            if (algoData.ApiKeyDTO == null)
                continue;
            int hashCode = algoData.ApiKeyDTO.ExchangeName.GetSWInstrumentHash(
                    algoData.ApiKeyDTO.Site,
                    algoData.SymbolSW);
            hashCodes.Add(hashCode);
        }

        return FavouriteInstrumentsService.RemoveFavourites(hashCodes);
    }

    /// <summary>
    /// Loads the stored layout for TableConfigId into the grid before connecting it to the algo
    /// cache. It then subscribes auto-save under the same id. The work runs synchronously, so the
    /// task is already complete on return.
    /// </summary>
    public Task InitializeAsync()
    {
        DataGrid
            .LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
            .Connect(AlgoProvider.Cache);
        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

        return Task.CompletedTask;
    }

    /// <summary>
    /// No start-up work; all setup happens in InitializeAsync.
    /// </summary>
    public Task StartAsync()
    {
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        // Auto-save is disposed before the grid it watches. The header content is disposed
        // afterwards, and only if it implements IDisposable.
        _autoSaveDisposable?.Dispose();
        DataGrid.Dispose();
        (DataGrid.HeaderContent as IDisposable)?.Dispose();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Null unless a caller sets it; the grid does not assign it.
    /// </summary>
    public ICommand? RequestInstrumentCommand { get; set; }
    public string? RequestInstrumentMenuHeader { get; set; }

    /// <summary>
    /// Only stores the id. It affects which layout is used only if it is called before
    /// InitializeAsync.
    /// </summary>
    public void SetTableId(Guid tableConfigId)
    {
        TableConfigId = tableConfigId;
    }

}
