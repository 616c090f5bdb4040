/*
 * A modal window that lets the user confirm or cancel a plot export: it closes with true only
 * after the view model's axis limits pass validation, and with false on cancel. Native taskbar
 * styles are registered when it is built and released when it closes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TEMImage.Lang;
using TEMImage.Shared.UI.MessageDialogs;
using TEMImage.Shared.UI.MessageDialogs.ViewModels;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.Utilities.SavePlot.ViewModels;

namespace TEMImage.Shared.Utilities.SavePlot.Views;

public partial class SavePlotLineSelectionView : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;

    public SavePlotLineSelectionView()
    {
        // Registered before InitializeComponent and disposed in OnClosed, so each window holds it
        // for its whole lifetime.
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e)
    {
        Close(false);
    }

    private async void OnExportClicked(object? sender, RoutedEventArgs e)
    {
        // If DataContext is not this view model, validation is skipped and the window closes with
        // true.
        if (DataContext is SavePlotLineSelectionViewModel viewModel && !viewModel.TryValidateAxisLimits(out var validationError))
        {
            await MessageDialog.Show(
                this,
                TEMImage.Lang.Resources.Dialog_ErrorTitle,
                validationError!,
                [new MessageDialogButtonViewModel(DialogButtonEnum.Ok)]);
            // Returning keeps the window open so the user can correct the limits after dismissing
            // the error.
            return;
        }

        Close(true);
    }
}
