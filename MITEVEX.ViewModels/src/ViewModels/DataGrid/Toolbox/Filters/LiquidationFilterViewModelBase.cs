/*
 * Abstract contract for a three-threshold liquidation filter bound by a toolbox view. The enable
 * flags are stored observable properties here; selection state, toggle commands, the selection
 * stream and the row predicate are left to a derived class. Both constructors forward the id,
 * optional refresh throttle and optional scheduler to ToolboxRefreshFilterViewModelBase.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using System.Reactive.Concurrency;
using System.Reactive;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

public abstract partial class LiquidationFilterViewModelBase : ToolboxRefreshFilterViewModelBase
{
    protected LiquidationFilterViewModelBase(string id, TimeSpan? refreshThrottle = null)
        : this(id, refreshThrottle, null)
    {
    }

    protected LiquidationFilterViewModelBase(string id, TimeSpan? refreshThrottle, IScheduler? refreshScheduler)
        : base(id, refreshThrottle, refreshScheduler)
    {
    }

    /// <summary>
    /// Set by the derived class and read by its toggle commands, which ignore presses while the
    /// flag is false.
    /// </summary>
    [ObservableProperty]
    public partial bool Is25Enabled { get; set; }

    [ObservableProperty]
    public partial bool Is50Enabled { get; set; }

    [ObservableProperty]
    public partial bool Is75Enabled { get; set; }

    public abstract bool Is25Selected { get; }

    public abstract bool Is50Selected { get; }

    public abstract bool Is75Selected { get; }

    public abstract bool ShowClear { get; }

    public abstract ICommand Toggle25Command { get; }

    public abstract ICommand Toggle50Command { get; }

    public abstract ICommand Toggle75Command { get; }

    public abstract IObservable<Unit> SelectionChanged { get; }

    /// <summary>
    /// Takes the row's percentage, null allowed, and returns whether the row passes the current
    /// selection.
    /// </summary>
    public abstract bool Matches(decimal? absoluteLiquidationPercentage);
}
