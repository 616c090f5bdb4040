/*
 * Opens the basemap manager dialog over the window the user is working in. The dialog receives
 * whether a workspace database is open and the provider names already used by the current project.
 * The prefill variant also passes a starting name and URL template. Both entry points do nothing
 * when cancellation was already requested or when no desktop window can be found.
 */
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.Map.Service;

public sealed class BasemapManagerDialogService : IBasemapManagerDialogService
{
    private readonly IDialog<MapsDialogInfo> _dialog;
    private readonly IWorkspacePathProviderContract _workspacePath;

    public BasemapManagerDialogService(IDialog<MapsDialogInfo> dialog, IWorkspacePathProviderContract workspacePath)
    {
        _dialog = dialog;
        _workspacePath = workspacePath;
    }

    public async Task ShowAsync(IReadOnlyCollection<string>? currentProjectProviderNames = null, CancellationToken ct = default)
    {
        // The token is checked only here and is not passed to the dialog, so cancelling after this
        // point does not close an open dialog.
        if (ct.IsCancellationRequested) return;
        var window = GetActiveWindow();
        if (window is null) return;
        // A non-null workspace path is taken to mean a database is open.
        var info = new MapsDialogInfo { IsDatabaseOpen = _workspacePath.CurrentPath is not null, CurrentProjectProviderNames = currentProjectProviderNames };
        await _dialog.ShowDialogAsync(window, info);
    }

    public async Task ShowWithPrefillAsync(string name, string urlTemplate, IReadOnlyCollection<string>? currentProjectProviderNames = null, CancellationToken ct = default)
    {
        if (ct.IsCancellationRequested) return;
        var window = GetActiveWindow();
        if (window is null) return;
        var info = new MapsDialogInfo
        {
            PrefillName = name,
            PrefillUrlTemplate = urlTemplate,
            IsDatabaseOpen = _workspacePath.CurrentPath is not null,
            CurrentProjectProviderNames = currentProjectProviderNames
        };
        await _dialog.ShowDialogAsync(window, info);
    }

    private static Avalonia.Controls.Window? GetActiveWindow()
    {
        // Only the classic desktop lifetime exposes a window list. Under any other lifetime, or
        // with no current application, null is returned and no dialog is shown.
        if (Avalonia.Application.Current?.ApplicationLifetime
            is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Prefers the first window that currently has focus, then the main window, which may
            // itself be null.
            return desktop.Windows.FirstOrDefault(window => window.IsActive)
                ?? desktop.MainWindow;
        }

        return null;
    }
}
