/*
 * Setting Colors rebuilds the row: it creates one 20×20 bordered button per colour, in list order,
 * and each button raises ColorSelected with its own colour. Setting null stores an empty list and
 * clears the row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace TEMImage.Shared.UI.Controls;

/// <summary>A row of colour swatches, the map's colour shortcuts; clicking one reports its colour.</summary>
public class MapColorShortcutPalette : UserControl
{
    private readonly StackPanel _swatches = new() { Orientation = Orientation.Horizontal, Spacing = 4 };
    private IReadOnlyList<Color> _colors = [];

    public MapColorShortcutPalette() => Content = _swatches;

    public event EventHandler<Color>? ColorSelected;

    public IReadOnlyList<Color> Colors
    {
        get => _colors;
        set
        {
            _colors = value ?? [];
            _swatches.Children.Clear();
            foreach (var color in _colors)
            {
                var swatch = new Button
                {
                    Width = 20,
                    Height = 20,
                    Padding = new Thickness(0),
                    Background = new SolidColorBrush(color),
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(1),
                };
                // The foreach variable is new on each pass, so every button reports its own
                // colour.
                swatch.Click += (_, _) => ColorSelected?.Invoke(this, color);
                _swatches.Children.Add(swatch);
            }
        }
    }
}
