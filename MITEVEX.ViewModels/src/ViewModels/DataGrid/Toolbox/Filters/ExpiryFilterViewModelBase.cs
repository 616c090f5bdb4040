using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.DataGrid.Toolbox.Filters;

/// <summary>
/// Represents an expiring-in filter model with threshold options.
/// </summary>
public abstract partial class ExpiryFilterViewModelBase : ToolboxRefreshFilterViewModelBase
{
    protected ExpiryFilterViewModelBase(string id, TimeSpan? refreshThrottle = null)
        : this(id, refreshThrottle, null)
    {
    }

    /// <summary>
    /// A null scheduler is passed on unchanged to the base.
    /// </summary>
    protected ExpiryFilterViewModelBase(string id, TimeSpan? refreshThrottle, IScheduler? refreshScheduler)
        : base(id, refreshThrottle, refreshScheduler)
    {
    }
    
    /// <summary>
    /// Generated observable flags. The derived class sets them from the earliest expiry in the
    /// data, and keeps the selected option enabled.
    /// </summary>
    [ObservableProperty] private bool _is7Enabled;
    [ObservableProperty] private bool _is14Enabled;
    [ObservableProperty] private bool _isMonthEnabled;
    [ObservableProperty] private bool _isThreeMonthEnabled;

    /// <summary>
    /// Gets whether the expiring in 7 days threshold is selected.
    /// </summary>
    public abstract bool Is7Selected { get; }

    /// <summary>
    /// Gets whether the expiring in 14 days threshold is selected.
    /// </summary>
    public abstract bool Is14Selected { get; }

    /// <summary>
    /// Gets whether the expiring in month threshold is selected.
    /// </summary>
    public abstract bool IsMonthSelected { get; }

    /// <summary>
    /// Gets whether the expiring in three months threshold is selected.
    /// </summary>
    public abstract bool IsThreeMonthSelected { get; }
    
    /// <summary>
    /// Whether a clear action is offered. The derived class ties it to having a threshold selected.
    /// </summary>
    public abstract bool ShowClear { get; }

    /// <summary>
    /// Gets the command to toggle the expiring in 7 days option.
    /// </summary>
    public abstract ICommand Toggle7Command { get; }

    /// <summary>
    /// Gets the command to toggle the expiring in 14 days option.
    /// </summary>
    public abstract ICommand Toggle14Command { get; }

    /// <summary>
    /// Gets the command to toggle the expiring in month option.
    /// </summary>
    public abstract ICommand ToggleMonthCommand { get; }

    /// <summary>
    /// Gets the command to toggle the expiring in three month option.
    /// </summary>
    public abstract ICommand ToggleThreeMonthCommand { get; }
    
    /// <summary>
    /// Emits when the user changes the expiry selection.
    /// </summary>
    public abstract IObservable<Unit> SelectionChanged { get; }

    /// <summary>
    /// Determines whether the expiry value matches the selected threshold.
    /// </summary>
    public abstract bool Matches(DateTime? expiry);
}
