/*
 * Shows a list of strings in a modal window and records the one the user picks. Callers call
 * Configure before showing it, then read SelectedResult once it closes. Double-tap, accept, cancel
 * and the header close button all end in CloseWithResult. The result is null on cancel, on header
 * close, or on accept with no string selected.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Shared.UI.Views.Dialogs;

public partial class SelectionDialog : Window
{
    /// <summary>
    /// Held so the native taskbar style registration can be released when the window closes.
    /// </summary>
    private readonly IDisposable _nativeWindowStylesRegistration;

    public string? SelectedResult { get; private set; }

    public SelectionDialog()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();

        HeaderPanel.CloseCommand = new RelayCommand(() => CloseWithResult(null));

        ItemList.SelectionChanged += OnSelectionChanged;
        ItemList.DoubleTapped += OnDoubleTapped;
    }

    /// <summary>
    /// Configurar texto del encabezado y botones antes de mostrar el modal.
    /// </summary>
    public void Configure(string title, IReadOnlyList<string> items, string accept, string cancel)
    {
        TitleText.Text = title;
        AcceptButtonText.Text = accept;
        CancelButtonText.Text = cancel;
        ItemList.ItemsSource = items;
    }

    private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Accept is enabled only while an item is selected.
        AcceptButton.IsEnabled = ItemList.SelectedItem is not null;
    }

    private void OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // A double-tap with no string selected does nothing and leaves the dialog open.
        if (ItemList.SelectedItem is string selected)
            CloseWithResult(selected);
    }

    private void OnAcceptClick(object? sender, RoutedEventArgs e)
    {
        CloseWithResult(ItemList.SelectedItem as string);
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
        // Set before closing so callers can read it once the window has closed.
        SelectedResult = result;
        WindowChrome.Close(this);
    }
}
