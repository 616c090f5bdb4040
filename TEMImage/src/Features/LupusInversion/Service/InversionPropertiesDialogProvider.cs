/*
 * Opens a modal properties dialog for one inversion run, owned by the desktop main window. Each
 * call builds a fresh view model and puts its view inside a custom message dialog with a single
 * Close button. The dialog width comes from a theme resource when one is found. Loading is started
 * before the dialog is shown, and it is cancelled once the dialog closes or showing it throws.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Features.LupusInversion.Presentation.ViewModels;
using TEMImage.Features.LupusInversion.Presentation.Views;
using TEMImage.Lang;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI;
using TEMImage.Shared.UI.MessageDialogs;
using TEMImage.Shared.UI.MessageDialogs.ViewModels;

namespace TEMImage.Features.LupusInversion.Service;

public sealed class InversionPropertiesDialogProvider : IInversionPropertiesDialogContract
{
    private readonly IInversionRunPropertiesUseCase _propertiesUseCase;
    private readonly IDispatcher _dispatcher;
    private readonly ILogger<InversionPropertiesViewModel> _viewModelLogger;

    public InversionPropertiesDialogProvider(
        IInversionRunPropertiesUseCase propertiesUseCase,
        IDispatcher dispatcher,
        ILogger<InversionPropertiesViewModel> viewModelLogger)
    {
        _propertiesUseCase = propertiesUseCase;
        _dispatcher = dispatcher;
        _viewModelLogger = viewModelLogger;
    }

    public async Task ShowAsync(long inversionId)
    {
        // Only a classic desktop lifetime has a main window; without one, or when MainWindow is
        // null, this throws before any view model or dialog is created.
        Window ownerWindow =
            (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)
                ?.MainWindow
            ?? throw new InvalidOperationException("Owner window not found");

        // A new view model per call means every dialog has its own load state, which CancelLoad
        // below then ends.
        var viewModel = new InversionPropertiesViewModel(
            _propertiesUseCase, _dispatcher, _viewModelLogger);

        var dialog = MessageDialog.CreateCustom(
            Resources.Lupus_PropertiesTitle,
            new InversionPropertiesView { DataContext = viewModel },
            [new MessageDialogButtonViewModel(DialogButtonEnum.Close)]);

        // The width is looked up for the owner's current theme variant; if the resource is missing
        // or is not a double, the dialog keeps its default width.
        if (ownerWindow.TryFindResource(
                "Window.Width.Small",
                ownerWindow.ActualThemeVariant,
                out var resource)
            && resource is double width)
        {
            dialog.Width = width;
        }

        // Load is called before the dialog is shown, and the finally block below is its
        // counterpart.
        viewModel.Load(inversionId);

        try
        {
            await dialog.ShowForResult(ownerWindow);
        }
        finally
        {
            // Placed in finally so any load still in progress is cancelled whether the dialog is
            // closed normally or ShowForResult throws.
            viewModel.CancelLoad();
        }
    }
}
