using Avalonia;
using Avalonia.Media;

namespace MITEVEX.Views.Converters;

/// <summary>
/// A utility class used for performing text replacements and highlighting within HTML-based Avalonia controls.
/// </summary>
public class HtmlReplacement:AvaloniaObject
{
    /// <summary>
    /// Gets or sets the color brush used for highlighting or coloration during text replacement operations.
    /// </summary>
    public SolidColorBrush Color { get; set; }
}
