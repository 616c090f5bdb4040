using Avalonia;
using Avalonia.Controls;

namespace MITEVEX.Core.Views.Behaviors;

/// <summary>
/// The size a dialog's view asks for when it is shown in a window of its own without a size from
/// the caller. NaN, the default, leaves that side to the content.
/// </summary>
public static class DialogSizeBehavior
{
    public static readonly AttachedProperty<double> RecommendedWidthProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("RecommendedWidth", typeof(DialogSizeBehavior), double.NaN);

    public static readonly AttachedProperty<double> RecommendedHeightProperty =
        AvaloniaProperty.RegisterAttached<Control, double>("RecommendedHeight", typeof(DialogSizeBehavior), double.NaN);

    public static double GetRecommendedWidth(Control control) => control.GetValue(RecommendedWidthProperty);

    public static void SetRecommendedWidth(Control control, double value) => control.SetValue(RecommendedWidthProperty, value);

    public static double GetRecommendedHeight(Control control) => control.GetValue(RecommendedHeightProperty);

    public static void SetRecommendedHeight(Control control, double value) => control.SetValue(RecommendedHeightProperty, value);
}
