/*
 * Abstract base for coin filters. It passes an id, an optional refresh throttle and an optional
 * scheduler to the refresh filter base. Subclasses supply the ungrouped coins, the coin groups,
 * the selection counts, a selection-changed stream and a test of whether a coin with a given
 * classification is selected. The filter always reports itself as resizable.
 */
using System;
using System.Collections.ObjectModel;
using System.Reactive;
using System.Reactive.Concurrency;
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox.Filters;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public abstract class CoinFilterViewModelBase : ToolboxRefreshFilterViewModelBase
{
    /// <summary>
    /// The shorter constructor passes a null scheduler, so the base decides which scheduler is
    /// used.
    /// </summary>
    protected CoinFilterViewModelBase(string id, TimeSpan? refreshThrottle = null)
        : this(id, refreshThrottle, null)
    {
    }

    protected CoinFilterViewModelBase(
        string id,
        TimeSpan? refreshThrottle,
        IScheduler? refreshScheduler)
        : base(id, refreshThrottle, refreshScheduler)
    {
    }

    public abstract ObservableCollection<CoinOptionViewModel> UngroupedCoins { get; }
    public abstract ObservableCollection<CoinGroupViewModel> Groups { get; }
    public abstract bool HasSelection { get; }
    public abstract int SelectedCount { get; }
    public abstract bool ShowClear { get; }
    public abstract IObservable<Unit> SelectionChanged { get; }

    public abstract bool IsSelected(string coin, CoinClassification classification);
    public override bool IsResizable => true;
}
