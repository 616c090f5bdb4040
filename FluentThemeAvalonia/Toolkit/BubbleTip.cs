using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;

namespace FluentThemeAvalonia.Toolkit;

/// <summary>
/// A short message shown in a tip bubble next to a control and closed again after a while.
/// The attached properties on the anchor set where the bubble opens and how long it stays.
/// </summary>
public static class BubbleTip
{
    public static readonly AttachedProperty<PlacementMode> PlacementProperty =
        AvaloniaProperty.RegisterAttached<Control, PlacementMode>("Placement", typeof(BubbleTip), PlacementMode.Bottom);

    public static readonly AttachedProperty<int> VisibleMsProperty =
        AvaloniaProperty.RegisterAttached<Control, int>("VisibleMs", typeof(BubbleTip), 2500);

    public static PlacementMode GetPlacement(Control control) => control.GetValue(PlacementProperty);
    public static void SetPlacement(Control control, PlacementMode value) => control.SetValue(PlacementProperty, value);
    public static int GetVisibleMs(Control control) => control.GetValue(VisibleMsProperty);
    public static void SetVisibleMs(Control control, int value) => control.SetValue(VisibleMsProperty, value);

    /// <summary>
    /// Shows the message beside the anchor; the task ends when the bubble has closed and the
    /// anchor's own tool tip is back in place.
    /// </summary>
    public static async Task Show(Control anchor, string message)
    {
        object? ownTip = ToolTip.GetTip(anchor);
        PlacementMode ownPlacement = ToolTip.GetPlacement(anchor);
        ToolTip.SetTip(anchor, message);
        ToolTip.SetPlacement(anchor, GetPlacement(anchor));
        ToolTip.SetIsOpen(anchor, true);
        await Task.Delay(GetVisibleMs(anchor));
        ToolTip.SetIsOpen(anchor, false);
        ToolTip.SetTip(anchor, ownTip);
        ToolTip.SetPlacement(anchor, ownPlacement);
    }
}
