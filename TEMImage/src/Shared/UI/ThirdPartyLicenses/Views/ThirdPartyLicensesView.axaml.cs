/*
 * Window that shows third-party license information; it attaches native taskbar styles when built,
 * routes the header panel's close command and a click handler to Close, and releases the style
 * registration once closed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.UI.Controls;
using TEMImage.Shared.UI.Windowing;
using TEMImage.Shared.Utilities.UIConverters;

namespace TEMImage.Shared.UI.ThirdPartyLicenses.Views;

/// <summary>
/// Presents third-party package license information.
/// </summary>
public partial class ThirdPartyLicensesView : Window
{
    private readonly IDisposable _nativeWindowStylesRegistration;

    public ThirdPartyLicensesView()
    {
        _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
        InitializeComponent();
        HeaderPanel.CloseCommand = new RelayCommand(Close);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Disposing here ends the style registration made in the constructor, so it lasts only as
        // long as the window.
        _nativeWindowStylesRegistration.Dispose();
        base.OnClosed(e);
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
