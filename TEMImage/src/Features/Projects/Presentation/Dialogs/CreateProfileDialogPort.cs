/*
 * Opens the create-profile dialog modally over the current desktop window, bound to the caller's
 * view model, and returns the Result the dialog holds once it closes.
 */
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.Views;
using TEMImage.Features.Projects.Presentation.ViewModels;

namespace TEMImage.Features.Projects.Presentation.Dialogs;

/// <summary>
/// Shows the create profile dialog as a modal and returns the user's choice.
/// </summary>
public sealed class CreateProfileDialogPort : ICreateProfileDialogPort
{
    public async Task<CreateProfileDialogResult?> ShowAsync(CreateProfileDialogViewModel viewModel)
    {
        var owner = GetActiveWindow();
        // Without a desktop lifetime or any window to own the modal, the dialog is never shown and
        // null is returned.
        if (owner is null)
            return null;

        var dialog = new CreateProfileDialog
        {
            DataContext = viewModel
        };

        await dialog.ShowDialog(owner);
        return dialog.Result;
    }

    private static Window? GetActiveWindow()
    {
        // Prefers the focused window, falling back to MainWindow, which may itself be null.
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
        return null;
    }
}
