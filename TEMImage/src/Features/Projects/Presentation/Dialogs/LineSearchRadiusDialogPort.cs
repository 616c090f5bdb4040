using System;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Features.Projects.Presentation.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;

namespace TEMImage.Features.Projects.Presentation.Dialogs;

/// <summary>
/// Avalonia implementation of the line-search-radius dialog port.
/// Resolves the currently active window and displays the radius dialog as a
/// true modal dialog, awaiting its user response.
/// </summary>
public sealed class LineSearchRadiusDialogPort : ILineSearchRadiusDialogPort
{
    /// <inheritdoc />
    public async Task<double?> ShowAsync(double defaultRadiusMeters)
    {
        Window? owner = GetActiveWindow();
        // Without a desktop window to own the modal dialog the prompt is skipped and treated like
        // a cancel.
        if (owner is null)
        {
            return null;
        }

        var viewModel = new LineSearchRadiusDialogViewModel(defaultRadiusMeters);
        var dialog = new LineSearchRadiusDialog
        {
            DataContext = viewModel
        };

        // Awaits until the dialog closes; Result is read afterwards and is null unless the dialog
        // set a radius.
        await dialog.ShowDialog(owner);
        return dialog.Result;
    }

    /// <summary>
    /// Resolves the active desktop window so the modal radius dialog can be
    /// parented correctly.
    /// </summary>
    private static Window? GetActiveWindow()
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
        {
            // Prefers the focused window so the dialog parents to the window the user is working
            // in, falling back to the main window.
            return lifetime.Windows.FirstOrDefault(w => w.IsActive)
                   ?? lifetime.MainWindow;
        }

        return null;
    }
}
