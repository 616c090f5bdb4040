/*
 * Implements IModel1dWindowContract by posting each open or update request through the dispatcher
 * and passing it to the injected dialog. The dialog is closed whenever the workspace path provider
 * reports a CurrentPath change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;
using TEMImage.Shared.Contracts.Model1dWindow;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.Model1dWindow.Service;

public sealed class Model1dWindowDialogService : IModel1dWindowContract
{
    private readonly IDialog<Model1dWindowDialogInfo> _dialog;
    private readonly IDispatcher _dispatcher;

    public Model1dWindowDialogService(
        IDialog<Model1dWindowDialogInfo> dialog,
        IWorkspacePathProviderContract workspacePath,
        IDispatcher dispatcher)
    {
        _dialog = dialog;
        _dispatcher = dispatcher;

        workspacePath.PropertyChanged += (_, e) =>
        {
            // An empty or null property name signals that all properties may have changed, so it
            // is handled like a CurrentPath change.
            if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == nameof(IWorkspacePathProviderContract.CurrentPath))
            {
                _dialog.TryClose();
            }
        };
    }

    public void OpenWithModel(Model1dWindowDialogInfo model)
    {
        _dispatcher.Post(() =>
        {
            var owner = GetOwner();
            if (owner is null)
                return;

            // The window is shown modeless, so the posted action does not wait for it to close.
            _dialog.ShowDialog(owner, model);
            _dialog.TryShowExisting(owner);
        });
    }

    public void AddModelIfOpen(Model1dWindowDialogInfo model)
    {
        _dispatcher.Post(() =>
        {
            _dialog.TryUpdate(model);
        });
    }

    /// <summary>
    /// Uses the desktop lifetime's MainWindow as the owner. Any other lifetime, or no current
    /// application, gives null, and OpenWithModel then does nothing.
    /// </summary>
    private static Window? GetOwner()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime life)
            return life.MainWindow;

        return null;
    }
}
