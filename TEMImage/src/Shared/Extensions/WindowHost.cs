/*
 * Opens any number of TView windows, each with a freshly resolved view, and keeps a list of the
 * open ones so they can be closed together. The list is changed only in dispatcher-run code and
 * the Closed handler. A change to the workspace's CurrentPath closes every window. When a window
 * closes it leaves the list, and its view model is disposed if it implements IDisposable.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Shared.Extensions;

public class WindowHost<TInfo, TView> : IWindowHost<TInfo>
    where TView : Window
{
    private readonly IServiceProvider _serviceProvider;
    private readonly IDispatcher _dispatcher;
    private readonly List<Window> _open = [];

    public WindowHost(
        IServiceProvider serviceProvider,
        IWorkspacePathProviderContract workspacePath,
        IDispatcher dispatcher)
    {
        _serviceProvider = serviceProvider;
        _dispatcher = dispatcher;
        workspacePath.PropertyChanged += (_, e) =>
        {
            // An empty property name means every property may have changed, so it also closes all
            // windows.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "CurrentPath")
                CloseAll();
        };
    }

    public Task ShowAsync(TInfo info) => _dispatcher.InvokeAsync(() =>
    {
        var view = _serviceProvider.GetRequiredService<TView>();

        if (info is not null && view.DataContext is IUpdateWithInfo update)
            update.UpdateInfo(info);
        
        view.Closed += OnClosed;
        _open.Add(view);
        ShowOwned(view);
    });

    public void CloseAll() => _dispatcher.Post(() =>
    {
        // Iterates over a copy because each Close raises Closed, and its handler removes the
        // window from _open.
        foreach (Window w in _open.ToList())
            w.Close();
    });

    private void OnClosed(object? sender, EventArgs e)
    {
        if (sender is not Window window) return;

        window.Closed -= OnClosed;
        _open.Remove(window);

        // Disposing here ends the view model's lifetime together with its window.
        if (window.DataContext is IDisposable disposable)
            disposable.Dispose();
    }

    private static void ShowOwned(Window view)
    {
        // Uses the desktop main window as owner when one exists; otherwise the window is shown
        // unowned.
        if (Application.Current?.ApplicationLifetime is
                IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            view.Show(owner);
        else
            view.Show();
    }
}
