using System.Collections;
using Avalonia.Collections;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

public static class PresentationConverters
{
    /// <summary>
    /// A line style as a stroke dash array: a list of numbers is taken as it is, a style named
    /// "Dash..." gives 4-2 dashes, "Dot..." 1-2 dots, and anything else a solid line.
    /// </summary>
    public static readonly IValueConverter StrokeDashes = new FuncValueConverter<object?, AvaloniaList<double>?>(value => value switch
    {
        null or string { Length: 0 } => null,
        IEnumerable numbers and not string => new AvaloniaList<double>(numbers.Cast<object>().Select(System.Convert.ToDouble)),
        _ when value.ToString()!.StartsWith("Dash", StringComparison.OrdinalIgnoreCase) => new AvaloniaList<double> { 4, 2 },
        _ when value.ToString()!.StartsWith("Dot", StringComparison.OrdinalIgnoreCase) => new AvaloniaList<double> { 1, 2 },
        _ => null,
    });
}
