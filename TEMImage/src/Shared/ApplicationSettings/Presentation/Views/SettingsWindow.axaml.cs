/*
 * Settings dialog that binds to its view model, disables its owner window while open and puts
 * closing behind a discard confirmation. The constructor registers native taskbar styles, and
 * OnClosed disposes them and restores the owner's enabled state. If there are unsaved changes, the
 * first close is cancelled and the view model's prompt is awaited. On approval, DiscardConfirmed
 * is set and the window closes again, so the second pass goes straight through.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Shared.ApplicationSettings.Presentation.Views;

public partial class SettingsWindow : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;
    private SettingsWindowViewModel? _viewModel;
    private Window? _blockedOwner;
    private bool _blockedOwnerOriginalIsEnabled;

    public SettingsWindow()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
    }

    public SettingsWindow(SettingsWindowViewModel viewModel)
        : this()
    {
        _viewModel = viewModel;
        DataContext = viewModel;
        viewModel.CloseWindow = () => WindowChrome.Close(this);
    }

    private void OnContentHeaderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A press on a button or inside one is left to that button, so clicking a header button
        // doesn't start a window drag.
        if (e.Source is Visual source && source.GetSelfAndVisualAncestors().OfType<Button>().Any())
        {
            return;
        }

        BeginMoveDrag(e);
        e.Handled = true;
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
        BlockOwnerInput();
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        if (_viewModel is not null && _viewModel.DiscardConfirmed)
        {
            base.OnClosing(e);
            return;
        }

        if (_viewModel is not null &&
            _viewModel.ConfirmDiscard is not null &&
            _viewModel.RefreshSettingsChanged())
        {
            // Cancel is set before the await because the closing decision is read once this method
            // yields; the window is closed again later only if the discard is confirmed.
            e.Cancel = true;
            if (await _viewModel.ConfirmDiscard())
            {
                _viewModel.DiscardConfirmed = true;
                _viewModel.SettingsChanged = false;
                WindowChrome.Close(this);
            }
        }

        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        ReleaseOwnerInputBlock();
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void BlockOwnerInput()
    {
        // Stops a repeated call from recording the already-disabled state as the owner's original
        // one.
        if (_blockedOwner is not null)
        {
            return;
        }

        if (Owner is not Window owner || owner == this)
        {
            return;
        }

        _blockedOwner = owner;
        _blockedOwnerOriginalIsEnabled = owner.IsEnabled;
        owner.IsEnabled = false;
    }

    private void ReleaseOwnerInputBlock()
    {
        if (_blockedOwner is null)
        {
            return;
        }

        // Restores the recorded value rather than true, so an owner that was already disabled
        // stays disabled.
        _blockedOwner.IsEnabled = _blockedOwnerOriginalIsEnabled;
        _blockedOwner = null;
    }
}
