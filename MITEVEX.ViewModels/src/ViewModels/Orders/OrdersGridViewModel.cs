/*
 * Presents orders from an OrdersDTOSource in a virtualized grid with account, coin, side and
 * optional algo-order filters, column chooser and CSV export. The constructor builds the grid and
 * keeps ShowAlgoOrders in step with the shared UI settings in both directions. InitializeAsync
 * must run before the grid shows data, because it loads the saved layout under TableConfigId,
 * connects the source cache and starts auto-saving. StopAsync tears this down and unsubscribes
 * from settings changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
 using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Settings;
 using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
 using MITEVEX.ViewModels.Services;
 using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.Orders;

[DataContract]
public partial class OrdersGridViewModel : MITEVEX.ViewModels.ViewModels.DataGrid.GridViewModelBase, IDockableContent, MITEVEX.ViewModels.Helpers.ICanRequestToTrade
{
    readonly DataGridConfigurationManager _dataGridConfigurationManager;
    /// <summary>
    /// Created only in InitializeAsync, so it is still null if StopAsync runs first; the
    /// null-conditional dispose covers that.
    /// </summary>
    IDisposable? _autoSaveDisposable;
    /// <summary>
    /// True while OnSettingsChanged copies a setting into ShowAlgoOrders, so the ShowAlgoOrders
    /// observer does not write the same value back to the settings service.
    /// </summary>
    bool _settingsChangedIsRunning;

    /// <summary>
    /// Key for both loading and auto-saving the grid layout; because it is serialized, a restored
    /// instance finds its earlier layout instead of the fresh Guid.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();

    public OrdersGridViewModel(OrdersDTOSource dtoSource, DataGridConfigurationManager dataGridConfigurationManager,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource, IClassificationHelper classificationHelper, bool useShowAlgoOrderFilter = true)
    {
        Source = dtoSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;

        DataGrid = SWOrderGridMetadata.CreateDataGrid()
            .ConfigureRow(ConfigureRow)
            .WithAccountsFilter(apiKeyWithExchangeSource, x => x.ApiKeyUniqueId)
            .WithCoinFilter(x => string.IsNullOrWhiteSpace(x.SWDisplayBaseCurrency) ? x.BaseCurrency : x.SWDisplayBaseCurrency,
                x => string.IsNullOrWhiteSpace(x.SWDisplayBaseCurrency) ? x.BaseCurrency : x.SWDisplayBaseCurrency,
                x => classificationHelper.GetCoinClassification(x.BaseCurrency ?? string.Empty),
                x => x.FilledQuantityUserCurrency ?? 0, "Base Currency")
            .WithSideFilter(x => MapBuySellToSide(x.BuySell), "Side")
            .WithColumnChooser()
            .WithExportableColumns([
                SWOrderGridMetadata.Columns.Exchange, SWOrderGridMetadata.Columns.Site, SWOrderGridMetadata.Columns.AccountName,
                SWOrderGridMetadata.Columns.Type, SWOrderGridMetadata.Columns.SymbolSW, SWOrderGridMetadata.Columns.SymbolExchange, SWOrderGridMetadata.Columns.OrderState, SWOrderGridMetadata.Columns.TimeInForce,
                SWOrderGridMetadata.Columns.PostOnly, SWOrderGridMetadata.Columns.ReduceOnly, SWOrderGridMetadata.Columns.ExecutionAlgoOrder, SWOrderGridMetadata.Columns.QuantityExchange,
                SWOrderGridMetadata.Columns.Price, SWOrderGridMetadata.Columns.AveragePrice, SWOrderGridMetadata.Columns.FilledQuantity, SWOrderGridMetadata.Columns.FilledQuantityQuote, 
                SWOrderGridMetadata.Columns.FilledPercentage, SWOrderGridMetadata.Columns.TriggerPrice, SWOrderGridMetadata.Columns.TriggerReferencePrice, 
                SWOrderGridMetadata.Columns.TriggerOffsetPrice,
                SWOrderGridMetadata.Columns.FeesBaseCurrency, SWOrderGridMetadata.Columns.FeesQuoteCurrency, SWOrderGridMetadata.Columns.FeesUserCurrency,
                SWOrderGridMetadata.Columns.BaseCurrency, SWOrderGridMetadata.Columns.QuoteCurrency, SWOrderGridMetadata.Columns.QuantityExchangeUnit,
                SWOrderGridMetadata.Columns.Id, SWOrderGridMetadata.Columns.ClientOrderId
            ])
            .WithCsvExportDialog(GetExportPathAsync);

        if (useShowAlgoOrderFilter)
        {
            // Hides rows whose ExecutionAlgoOrder is true unless ShowAlgoOrders is set, and null
            // counts as not algo; the second argument re-runs the filter whenever ShowAlgoOrders
            // changes.
            DataGrid.WithFilter(x => ShowAlgoOrders || !(x.ExecutionAlgoOrder ?? false),
                this.WhenAnyValue(x => x.ShowAlgoOrders).Select(_ => Unit.Default));
        }

        
        MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Add, OnSettingsChanged);
        // Applies the current settings before the observer below subscribes, so the value
        // WhenAnyValue emits on subscribe already matches the settings and triggers no update.
        OnSettingsChanged(MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.GetUISettingsClone());

        this.WhenAnyValue(x => x.ShowAlgoOrders).Do(_ =>
        {
            if (_settingsChangedIsRunning) return;
            
            var settings = MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.GetUISettingsClone();
            
            // Writes only on a real difference, which avoids a settings update for an unchanged
            // value.
            if (settings.ShowAlgoOrdersOnOrdersTable != ShowAlgoOrders)
            {
                settings.ShowAlgoOrdersOnOrdersTable = ShowAlgoOrders;
                MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.UpdateTo(settings);
            }
            
        }).Subscribe();
    }
    /// <summary>
    /// Buy maps to Long and Sell to Short; null or any other value gives null.
    /// </summary>
    private static PositionSide? MapBuySellToSide(BuySell? buySell) => buySell switch
    {
        BuySell.Buy => PositionSide.Long,
        BuySell.Sell => PositionSide.Short,
        _ => null
    };
    [ObservableProperty]
    public partial bool ShowAlgoOrders { get; set; }

    public OrdersDTOSource Source { get; }

    public ICommand? RequestInstrumentCommand { get; set; }
    public string? RequestInstrumentMenuHeader { get; set; }

    #region DataGrid

    public DataGridViewModel<SWOrderDTO, int, SWOrderDTOViewModel> DataGrid { get; }

    protected override DataGridViewModel DataGridBase => DataGrid;

    #endregion

    public async Task AddFavourites(List<SWOrderDTO> orders)
    {
        // Several orders on the same instrument yield one lookup; each instrument is resolved one
        // at a time, and any the exchange cannot find is left out without an error.
        var dtos = orders.DistinctBy(x => x.InstrumentHashCode);

        var list = new List<SWInstrumentDTO>();

        foreach (var dto in dtos)
        {
            var exchangeBob = await MITEVEX.ViewModels.Services.DesktopServices.Subway.GetBob(dto.ExchangeName, dto.ExchangeSite);
            if (exchangeBob.TryGetSWInstrument(dto.SymbolSW, out var instr)) list.Add(instr);
        }

        await MITEVEX.ViewModels.Services.DesktopServices.FavouriteInstrumentsService.AddFavourites(list);
    }

    public Task RemoveFavourites(List<SWOrderDTO> orders)
    {
        // Distinct removes repeated ids; an empty order list passes an empty sequence to the
        // service.
        var instrIds = orders.Select(x => x.InstrumentHashCode).Distinct();
        return MITEVEX.ViewModels.Services.DesktopServices.FavouriteInstrumentsService.RemoveFavourites(instrIds);
    }

    Task OnSettingsChanged(UISettingsDTO settings)
    {
        // The flag is cleared only after the assignment, so the property-change observer, which
        // runs during it, sees it set.
        _settingsChangedIsRunning = true;
        
        if (settings.ShowAlgoOrdersOnOrdersTable != ShowAlgoOrders)
        {
            ShowAlgoOrders = settings.ShowAlgoOrdersOnOrdersTable;
        }
        
        _settingsChangedIsRunning = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Gives each row view model this grid and the source.
    /// </summary>
    private void ConfigureRow(SWOrderDTOViewModel x) => x.SetServices(this, Source);
    
    public Task InitializeAsync()
    {
        // The saved layout is loaded before the cache is connected.
        DataGrid.LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
            .Connect(Source.Cache);

        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

        // Only an OrdersTableHeaderViewModel header needs initializing; any other header finishes
        // at once.
        return DataGrid.HeaderContent is OrdersTableHeaderViewModel headerViewModel
            ? headerViewModel.Initialize()
            : Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing; all setup happens in InitializeAsync.
    /// </summary>
    public Task StartAsync()
    {
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _autoSaveDisposable?.Dispose();
        DataGrid.Dispose();

        if (DataGrid.HeaderContent is IDisposable headerViewModel)
        {
            headerViewModel.Dispose();
        }

        // Removes the handler added in the constructor so the settings service no longer calls
        // into this instance.
        MITEVEX.ViewModels.Services.DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Remove, OnSettingsChanged);
        return Task.CompletedTask;
    }

    /// <summary>
    /// True only when the UniqueId is in ClearedFromOrders and not in ClearedFromCompletedOrders:
    /// an id in both sets gives false, an id in only the first gives true.
    /// </summary>
    public static bool ShowInCompletedOrders(SWOrderDTO dto) => !(!OrdersDTOSource.ClearedFromOrders.Contains(dto.UniqueId) || OrdersDTOSource.ClearedFromCompletedOrders.Contains(dto.UniqueId));
}
