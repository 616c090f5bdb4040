/*
 * Code-behind for a user control that exposes a bindable color scale view model and loads its XAML
 * layout when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Converters;

namespace TEMImage.Shared.UI.Views.ProcessingSection;

public partial class ColorScaleView : UserControl
{
    /// <summary>
    /// Defaults to one-way binding, so a parent's view model flows into the control but values set
    /// here are not written back.
    /// </summary>
    public static readonly StyledProperty<IColorScaleViewModel?> ColorScaleProperty =
        AvaloniaProperty.Register<ColorScaleView, IColorScaleViewModel?>(
            nameof(ColorScale), defaultBindingMode: BindingMode.OneWay);

    public IColorScaleViewModel? ColorScale
    {
        get => GetValue(ColorScaleProperty);
        set => SetValue(ColorScaleProperty, value);
    }

    public ColorScaleView()
    {
        // Without this load the control has no visual content.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
