using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;

namespace MITEVEX.Views.Views;

/// <summary>
/// The shell's title row: the banner, the health monitor, premium and help buttons, and the
/// window buttons the main window leaves to it. It is told the shell's document dock and dock
/// control and the area dock adorners are drawn over.
/// </summary>
public partial class TopChromeView : UserControl
{
    public static readonly StyledProperty<IDocumentDock?> DocumentDockProperty =
        AvaloniaProperty.Register<TopChromeView, IDocumentDock?>(nameof(DocumentDock));

    public static readonly StyledProperty<Control?> DockAdornerHostProperty =
        AvaloniaProperty.Register<TopChromeView, Control?>(nameof(DockAdornerHost));

    public static readonly StyledProperty<DockControl?> DockControlProperty =
        AvaloniaProperty.Register<TopChromeView, DockControl?>(nameof(DockControl));

    public TopChromeView()
    {
        InitializeComponent();
    }

    public IDocumentDock? DocumentDock
    {
        get => GetValue(DocumentDockProperty);
        set => SetValue(DocumentDockProperty, value);
    }

    public Control? DockAdornerHost
    {
        get => GetValue(DockAdornerHostProperty);
        set => SetValue(DockAdornerHostProperty, value);
    }

    public DockControl? DockControl
    {
        get => GetValue(DockControlProperty);
        set => SetValue(DockControlProperty, value);
    }

    private void OnMinimiseClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
            window.WindowState = WindowState.Minimized;
    }

    private void OnMaximiseClick(object? sender, RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        (TopLevel.GetTopLevel(this) as Window)?.Close();
    }
}
