using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace MITEVEX.Core.ViewModels.ViewModels.Docking;

/// <summary>
/// A dockable with a lifetime. The dock factory reports initialise, open, select, focus and close
/// through <see cref="IDockableEventHandlers"/>; each becomes a call of the matching asynchronous
/// hook, which derived view models override. Open waits for initialise to finish; open and close
/// each run once, whether the factory or the owning dashboard closes the dockable.
/// </summary>
public abstract partial class DockableViewModel : DockableBase, IDockableEventHandlers, IManageDockableLifetime
{
    private Task _initialization = Task.CompletedTask;
    private Task? _opening;
    private Task? _closing;

    protected DockableViewModel(string title)
    {
        Title = title;
    }

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// A count shown beside the title on the dockable's tab when <see cref="HasCount"/> is set.
    /// </summary>
    [ObservableProperty]
    private int _count;

    [ObservableProperty]
    private bool _hasCount;

    protected virtual Task OnInitialized() => Task.CompletedTask;

    protected virtual Task OnOpened() => Task.CompletedTask;

    protected virtual Task OnClosed() => Task.CompletedTask;

    protected virtual Task OnSelected() => Task.CompletedTask;

    protected virtual Task OnDeselected() => Task.CompletedTask;

    protected virtual Task OnFocused() => Task.CompletedTask;

    protected virtual Task OnLostFocus() => Task.CompletedTask;

    /// <summary>
    /// Set args.Cancel to keep the dockable open.
    /// </summary>
    protected virtual void OnClosing(CancelEventArgs args)
    {
    }

    void IDockableEventHandlers.OnInitialized()
    {
        IsInitialized = true;
        _initialization = Run(OnInitialized);
    }

    /// <summary>
    /// The factory reports an open both when it initialises a dockable and when it adds one; the
    /// dockable opens once.
    /// </summary>
    void IDockableEventHandlers.OnOpened() => _opening ??= Run(async () =>
    {
        await _initialization;
        await OnOpened();
    });

    void IDockableEventHandlers.OnClosing(CancelEventArgs args) => OnClosing(args);

    void IDockableEventHandlers.OnClosed() => _ = ((IManageDockableLifetime)this).OnClosedAsync();

    Task IManageDockableLifetime.OnClosedAsync()
    {
        if (!IsInitialized)
        {
            return Task.CompletedTask;
        }

        return _closing ??= Run(async () =>
        {
            await _initialization;
            await OnClosed();
        });
    }

    void IDockableEventHandlers.OnSelected() => _ = Run(OnSelected);

    void IDockableEventHandlers.OnDeselected() => _ = Run(OnDeselected);

    void IDockableEventHandlers.OnFocused() => _ = Run(OnFocused);

    void IDockableEventHandlers.OnLostFocus() => _ = Run(OnLostFocus);

    /// <summary>
    /// A failing hook is logged, not thrown, since the factory's events can't await it.
    /// </summary>
    private async Task Run(Func<Task> hook)
    {
        try
        {
            await hook();
        }
        catch (Exception e)
        {
            Logger?.LogError(e, "{Dockable} failed in a lifetime hook.", Title);
        }
    }
}
