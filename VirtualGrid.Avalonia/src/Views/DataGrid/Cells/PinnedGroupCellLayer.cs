using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace VirtualGrid.Avalonia.Views.DataGrid.Cells;

/// <summary>
/// Holds a group row's expander cell and moves it by the grid's horizontal scroll offset, so the
/// cell stays in view while the columns scroll under it.
/// </summary>
public class PinnedGroupCellLayer : Decorator
{
    /// <summary>
    /// Set on the TreeDataGrid by PinGroupCellsBehavior and inherited by the layers in its rows.
    /// </summary>
    public static readonly AttachedProperty<double> HorizontalOffsetProperty =
        AvaloniaProperty.RegisterAttached<PinnedGroupCellLayer, Control, double>("HorizontalOffset", inherits: true);

    static PinnedGroupCellLayer()
    {
        HorizontalOffsetProperty.Changed.AddClassHandler<PinnedGroupCellLayer>((layer, _) => layer.UpdateOffset());
    }

    public static double GetHorizontalOffset(Control control) => control.GetValue(HorizontalOffsetProperty);

    public static void SetHorizontalOffset(Control control, double value) => control.SetValue(HorizontalOffsetProperty, value);

    public CustomExpanderCellHost? ExpanderCell
    {
        get => Child as CustomExpanderCellHost;
        set => Child = value;
    }

    private void UpdateOffset() =>
        RenderTransform = new TranslateTransform(GetHorizontalOffset(this), 0);
}
