/*
 * Avalonia dialog window that builds its own view model, sets it as the data context, and closes
 * itself when that view model raises RequestClose. A native taskbar style registration is made
 * before the XAML loads and is held until the window closes.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using TEMImage.Features.MeanResistivityMaps.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.MeanResistivityMaps.Presentation.Views;

public partial class CreateResistivityMapsDialog : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;
    private readonly CreateResistivityMapsDialogViewModel _viewModel;

    public CreateResistivityMapsDialog()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        _viewModel = new CreateResistivityMapsDialogViewModel();
        DataContext = _viewModel;

        _viewModel.RequestClose += OnRequestClose;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribing before disposal drops the view model's reference to this window, so later
        // close requests no longer reach it.
        _viewModel.RequestClose -= OnRequestClose;
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void OnRequestClose(object? dialogResult)
    {
        // Closes through WindowChrome rather than calling Close directly.
        WindowChrome.Close(this);
    }
}
