/*
 * Opens the elevation-model dialog over the desktop window that currently has focus, either with
 * no payload or with a payload carrying a project id. Each overload checks cancellation only once,
 * before it starts. If no window can be found, it returns a completed task without showing
 * anything, so callers never see an error.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Shared.Contracts.DigitalElevationModel;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.DigitalElevationModel.Service
{
    public class DigtialElevationModelDialogService(IDialog<DemDialogInfo> dialog) : IDigitalElevationModelDialogContract
    {
        private readonly IDialog<DemDialogInfo> _dialog = dialog;

        public async Task ShowAsync(CancellationToken ct = default)
        {
            if (ct.IsCancellationRequested) return;

            Window? window = GetActiveWindow();
            if (window is null) return;

            await _dialog.ShowDialogAsync(window, null);
        }

        public async Task ShowAsync(long projectId, CancellationToken ct = default)
        {
            if (ct.IsCancellationRequested) return;

            Window? window = GetActiveWindow();
            if (window is null) return;

            await _dialog.ShowDialogAsync(window, new DemDialogInfo
            {
                ProjectId = projectId
            });
        }

        private static Window? GetActiveWindow()
        {
            // Under any other lifetime, or before Application.Current exists, there is no window
            // to own the dialog.
            if (Application.Current?.ApplicationLifetime
                is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Prefers the focused window so the dialog sits over what the user is looking at;
                // MainWindow may itself be null.
                return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
            }
            return null;
        }
    }
}
