/*
 * Shows a window of choice buttons built from the caller's actions plus an optional destructive
 * entry. Clicking a choice stores its text in SelectedResult and closes the window, while cancel
 * or the header close button store null. The taskbar style registration made at construction is
 * released on close.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Shared.UI.Views.Dialogs;

public partial class ActionSheetDialog : Window
{
    /// <summary>
    /// Disposed in OnClosed, so it is held for the window's lifetime.
    /// </summary>
    private readonly IDisposable _nativeWindowStylesRegistration;

    public string? SelectedResult { get; private set; }

    public ActionSheetDialog()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        HeaderPanel.CloseCommand = new RelayCommand(() => CloseWithResult(null));
    }

    public void Configure(string title, string? cancel, string? destruction, string[] actions)
    {
        Configure(title, null, cancel, destruction, actions);
    }

    public void Configure(string title, string? message, string? cancel, string? destruction, string[] actions)
    {
        TitleText.Text = title;
        MessageText.Text = message ?? string.Empty;
        MessageText.IsVisible = !string.IsNullOrWhiteSpace(message);
        CancelButton.Content = cancel;
        var buttons = new List<string>(actions);
        // Empty or null destruction adds no button; otherwise it goes last, after every action.
        if (!string.IsNullOrEmpty(destruction))
        {
            buttons.Add(destruction);
        }

        ButtonList.ItemsSource = buttons;
    }

    private void OnActionButtonClick(object? sender, RoutedEventArgs e)
    {
        // The result is the button text itself, so two identical labels return the same string.
        if (sender is Button { Content: string result })
        {
            CloseWithResult(result);
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        CloseWithResult(null);
    }

    protected override void OnClosed(EventArgs e)
    {
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void CloseWithResult(string? result)
    {
        // Set before closing so that code reading it after the close sees the choice.
        SelectedResult = result;
        WindowChrome.Close(this);
    }
}
