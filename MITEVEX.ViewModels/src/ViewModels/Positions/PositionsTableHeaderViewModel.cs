/*
 * Keeps two totals of unrealised PnL in the user's base currency: one over every position in the
 * provider's cache and one over the rows selected in the positions grid. The totals are worked out
 * again when the grid selection changes, when engine settings change, and, once Initialize has
 * been called, on each change to the cache. The new values are written on the main-thread
 * scheduler. Dispose removes the cache subscription, the selection handler and the settings
 * callback.
 */
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using ConcurrentCollections;
using DynamicData;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using VirtualGrid.Avalonia.ViewModels;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.Positions;

public partial class PositionsTableHeaderViewModel : ViewModelBase, IDisposable
{
    private readonly IObservableCache<SWPositionDTO, int> _positionViewModelCache;
    private readonly PositionsDTOSource _provider;
    private readonly DataGridViewModel<SWPositionDTO, int, SWPositionDTOViewModel> _grid;
    private IDisposable? _disposable;

    [ObservableProperty] public partial decimal UPnlUser { get; private set; }
    
    [ObservableProperty] public partial decimal SelectedUPnlUser { get; private set; }
    
    [ObservableProperty] public partial ClosePositionsViewModel ClosePositions { get; private set; }
    
    public PositionsTableHeaderViewModel(PositionsDTOSource provider, PositionsGridViewModel positions)
    {
        _provider = provider;
        _grid = positions.DataGrid;
        // Read-only observable view of the provider's cache, used to sum PnL over all positions,
        // selected or not.
        _positionViewModelCache = _provider.Cache.AsObservableCache();
        ClosePositions = new ClosePositionsViewModel(positions);
        _grid.SelectionChanged += SelectionChanged;
        // Registered with Always here and removed in Dispose by calling the same method with Never
        // for the same callback.
        EngineSettingsService.SubscribeToSettingsChanged(
            SWSubscribeType.Always,
            OnSettingsChanged);
    }

    private void SelectionChanged(object? sender, EventArgs c)
    {
        UpdateUPnL();
    }

    private void UpdateUPnL()
    {
        // Both totals start at zero, so while the grid is not initialized the header shows 0 for
        // each.
        decimal upnlUser = 0;
        decimal selectedUPnlUser = 0;

        if (_grid.IsInitialized)
        {
            // ToList takes a snapshot of the cache items before filtering. Only positions whose
            // UserCurrency matches the current base currency count, and a null PnL adds 0. For
            // example, with a base of USD and positions USD 10, EUR 5 and USD null, the total is
            // 10.
            upnlUser = _positionViewModelCache.Items
                .ToList()
                .Where(x => x.UserCurrency == EngineSettingsService.GetUserBaseCurrency())
                .Sum(x => x.UnrealisedPnLUserCurrency ?? 0);

            // Same currency filter and null-as-zero rule, applied to the row objects of the
            // selected grid rows.
            selectedUPnlUser = _grid.SelectedRows
                .Where(x => x.Row?.UserCurrency == EngineSettingsService.GetUserBaseCurrency())
                .Sum(x => x.Row?.UnrealisedPnLUserCurrency ?? 0);
        }

        // The sums run on whichever thread raised the trigger, such as a cache notification or a
        // settings callback. Only the property assignments, and so their change notifications, are
        // moved to the main thread.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            UPnlUser = upnlUser;
            SelectedUPnlUser = selectedUPnlUser;
        });
    }

    private Task OnSettingsChanged(EngineSettingsDTO settings)
    {
        UpdateUPnL();
        return Task.CompletedTask;
    }
    
    public Task Initialize()
    {
        // Connect emits the current cache contents first and then each change set, so the totals
        // are filled at once and kept up to date. Before this call, only selection or settings
        // changes refresh them.
        _disposable = _provider.Cache.Connect().Do(_ => UpdateUPnL()).Subscribe();
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _disposable?.Dispose();
        _grid.SelectionChanged -= SelectionChanged;
        EngineSettingsService.SubscribeToSettingsChanged(
            SWSubscribeType.Never,
            OnSettingsChanged);
    }
}
