/*
 * Avalonia user control whose ColorScale styled property carries an IColorScaleViewModel, so
 * parents can bind one through XAML.
 */
using Avalonia;
using Avalonia.Controls;

namespace TEMImage.Shared.UI.ColorScale;

public partial class VerticalColorScaleView : UserControl
{
    public static readonly StyledProperty<IColorScaleViewModel> ColorScaleProperty
        = AvaloniaProperty.Register<VerticalColorScaleView, IColorScaleViewModel>(nameof(ColorScale));

    public IColorScaleViewModel ColorScale
    {
        get => GetValue(ColorScaleProperty);
        set => SetValue(ColorScaleProperty, value);
    }

    public VerticalColorScaleView()
    {
        // Loads the paired XAML markup that builds this control's visual content.
        InitializeComponent();
    }
}
