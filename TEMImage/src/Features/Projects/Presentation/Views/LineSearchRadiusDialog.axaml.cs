using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Features.Projects.Presentation.Views;

/// <summary>
/// Hosts the window that collects the radius used by the LINE SearchTool.
/// Summary: This code-behind keeps the dialog thin and reads the radius from its view model when the user confirms.
/// </summary>
public partial class LineSearchRadiusDialog : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;

    /// <summary>
    /// Gets the confirmed radius in meters.
    /// Summary: The property stores the confirmed value so the caller can read the result after the dialog closes.
    /// </summary>
    public double? Result { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="LineSearchRadiusDialog"/> class.
    /// Summary: The constructor attaches the native taskbar styles and calls the generated Avalonia XAML initializer so the view can be displayed normally.
    /// </summary>
    public LineSearchRadiusDialog()
    {
        // Attached before InitializeComponent so the styles are in place before the XAML content
        // loads.
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
    }

    /// <summary>
    /// Raises the opened event.
    /// Summary: The method requests modal attention once the dialog has been opened.
    /// </summary>
    /// <param name="e">The event data supplied by Avalonia.</param>
    protected override void OnOpened(EventArgs e)
    {
        // Base runs first so the Opened event has fired before modal attention is requested.
        base.OnOpened(e);
        WindowChrome.EnsureModalAttention(this);
    }

    /// <summary>
    /// Raises the closed event and releases native style resources owned by the dialog.
    /// </summary>
    /// <param name="e">The event data supplied by Avalonia.</param>
    protected override void OnClosed(EventArgs e)
    {
        // The registration is created in the constructor and released only here, once per dialog
        // instance; a dialog window cannot be shown again after it closes, so it is never needed
        // again.
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Handles the Start button click for the LINE SearchTool.
    /// Summary: The method stores the radius resolved by the view model and closes the dialog.
    /// </summary>
    private void Start_OnClick(object? sender, RoutedEventArgs e)
    {
        // Result stays null when DataContext is not a LineSearchRadiusDialogViewModel, so the
        // caller sees the same outcome as Cancel.
        Result = (DataContext as LineSearchRadiusDialogViewModel)?.ResolveRadiusMeters();
        WindowChrome.Close(this);
    }

    /// <summary>
    /// Handles the Cancel button click for the LINE SearchTool.
    /// Summary: The method clears the result and closes the dialog.
    /// </summary>
    private void Cancel_OnClick(object? sender, RoutedEventArgs e)
    {
        // Reset explicitly so a value stored earlier cannot reach the caller after Cancel; the
        // button also has IsCancel, so Escape runs this handler.
        Result = null;
        WindowChrome.Close(this);
    }
}
