using Avalonia.Controls;

namespace TEMImage.Shared.Utilities.SavePlot;

public static class ControlGridExtensions
{
    /// <summary>Places the control in the given grid row and hands it back, for collection initializers.</summary>
    public static T WithGridRow<T>(this T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }
}
