/*
 * Opens, tracks and closes floating plotting windows, queuing all window work through the injected
 * dispatcher's Post. Each window's Closed handler releases its view model and drops its tracking
 * entry, so the factory and the list stay in step whether the user closes a window or CloseAll
 * does. A workspace path change triggers CloseAll.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Views.ProcessingSection;

namespace TEMImage.Shared.UI.Views.ProcessingSection;

/// <summary>
/// Owns the lifetime of free-floating plotting windows — any number of them,
/// each owning a <c>ProcessingSectionViewModel</c> created by the factory and
/// released again when its window closes. All of them close when the
/// workspace path changes.
/// </summary>
public sealed class PlottingWindowManager
{
    private readonly ProcessingSectionFactory _factory;
    private readonly IWorkspacePathProviderContract _workspace;
    private readonly IDispatcher _dispatcher;
    /// <summary>
    /// One entry per open window, added in OpenNew and removed only by that window's Closed
    /// handler.
    /// </summary>
    private readonly List<TrackedWindow> _windows = [];

    public PlottingWindowManager(
        ProcessingSectionFactory factory,
        IWorkspacePathProviderContract workspace,
        IDispatcher dispatcher)
    {
        _factory = factory;
        _workspace = workspace;
        _dispatcher = dispatcher;
        _workspace.PropertyChanged += OnWorkspaceChanged;
    }

    private void OnWorkspaceChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty PropertyName signals that every property may have changed, so it is
        // handled like a path change.
        if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(_workspace.CurrentPath))
        {
            CloseAll();
        }
    }

    public void OpenNew()
    {
        // Creation is queued, not run inline, so OpenWindowCount does not rise until the posted
        // action runs.
        _dispatcher.Post(() =>
        {
            var viewModel = _factory.Create();
            var window = new PlottingSectionWindow { DataContext = viewModel };
            window.Closed += (_, _) =>
            {
                _factory.Release(viewModel);
                // Matches by reference to this window's own view model, so only its entry is
                // removed.
                _windows.RemoveAll(w => (object)w.ViewModel == viewModel);
            };
            _windows.Add(new TrackedWindow(window, viewModel));
            ShowWindow(window);
        });
    }

    public void CloseAll()
    {
        _dispatcher.Post(() =>
        {
            // Iterates over a copy, since the Closed handler removes entries from _windows while
            // the loop runs.
            foreach (var (window, _) in _windows.ToList())
            {
                window.Close();
            }
        });
    }

    /// <summary>Count of currently-open plotting windows.</summary>
    public int OpenWindowCount => _windows.Count;

    private static void ShowWindow(Window window)
    {
        // With a desktop lifetime that has a main window, that window becomes the owner; otherwise
        // the window is shown without an owner.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime
            && lifetime.MainWindow is { } mainWindow)
        {
            window.Show(mainWindow);
        }
        else
        {
            window.Show();
        }
    }

    /// <summary>
    /// Pairs a window with its view model so the Closed handler can find the entry by view model.
    /// </summary>
    private sealed record TrackedWindow(PlottingSectionWindow Window, ProcessingSectionViewModel ViewModel);
}
