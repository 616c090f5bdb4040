using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactivity;

namespace MITEVEX.Core.Views.Behaviors;

/// <summary>
/// Lets a window whose client area covers the title bar be moved by dragging that band, and
/// maximised or restored by double-clicking it. Presses on buttons and other inputs in the band
/// keep their own meaning.
/// </summary>
public class MouseTitleBarWindowBehavior : Behavior<Window>
{
    protected override void OnAttached()
    {
        base.OnAttached();
        AssociatedObject?.AddHandler(InputElement.PointerPressedEvent, OnPointerPressed, RoutingStrategies.Tunnel);
    }

    protected override void OnDetaching()
    {
        AssociatedObject?.RemoveHandler(InputElement.PointerPressedEvent, OnPointerPressed);
        base.OnDetaching();
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (AssociatedObject is not { } window || !e.GetCurrentPoint(window).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var titleBarHeight = window.ExtendClientAreaTitleBarHeightHint > 0 ? window.ExtendClientAreaTitleBarHeightHint : 32;
        if (e.GetPosition(window).Y > titleBarHeight || IsInteractive(e.Source as Visual, window))
        {
            return;
        }

        if (e.ClickCount == 2 && window.CanResize)
        {
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }
        else
        {
            window.BeginMoveDrag(e);
        }

        e.Handled = true;
    }

    private static bool IsInteractive(Visual? source, Window window)
    {
        for (var visual = source; visual is not null && visual != window; visual = visual.GetVisualParent())
        {
            if (visual is Button or TextBox or ComboBox or Slider or MenuItem or TabItem)
            {
                return true;
            }
        }

        return false;
    }
}
