using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Styling;

namespace TEMImage.Tests;

public class ThemeTests
{
    /// <summary>
    /// The main window reads these spacings with casts when it is built, so a missing key or a
    /// value of another type stops the window from opening.
    /// </summary>
    [AvaloniaFact]
    public void Theme_holds_the_spacings_the_main_window_reads_with_their_types()
    {
        var app = Application.Current!;

        foreach (var key in new[] { "Space.ExtraSmall", "Space.Small", "Space.Zero", "Size.Control.Medium", "Window.Chrome.TitleBarHeightHint" })
        {
            Assert.IsType<double>(app.FindResource(key));
        }

        foreach (var key in new[] { "Thickness.Margin.None", "Thickness.Padding.Medium", "Thickness.Padding.XSmall", "Thickness.Margin.XSmall" })
        {
            Assert.IsType<Thickness>(app.FindResource(key));
        }

        Assert.IsAssignableFrom<Geometry>(app.FindResource("temimage_no_bg"));
    }

    /// <summary>The material brushes change with the theme variant, so dark mode does not keep light colours.</summary>
    [AvaloniaFact]
    public void Material_brushes_differ_between_light_and_dark()
    {
        var app = Application.Current!;

        Assert.True(app.TryGetResource("Brush.Material.background", ThemeVariant.Light, out var light));
        Assert.True(app.TryGetResource("Brush.Material.background", ThemeVariant.Dark, out var dark));
        Assert.NotEqual(((ISolidColorBrush)light!).Color, ((ISolidColorBrush)dark!).Color);
    }
}
