/*
 * Replaces color placeholders in a bound HTML string with theme brush colors. HTMLColorConverter
 * applies each HtmlReplacement in list order and swaps every occurrence of its Key. Depending on
 * IsHtmlFormat, the new text is either an HTML hex color or an rgba() value with a fixed 0.15
 * alpha. Non-string input returns DoNothing.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System.Drawing;
using System.Globalization;

namespace MITEVEX.Views.Converters;


public class HtmlReplacement
{
    public required string Key { get; set; }
    public bool IsHtmlFormat { get; set; } = true;
    public required SolidColorBrush Color { get; set; }
}


public class HTMLColorConverter : IValueConverter
{
    public List<HtmlReplacement> ColorReplacements { get; set; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string originalHtml)
            return BindingOperations.DoNothing;

        // Each pass works on the previous pass's output, so a later key can match text that an
        // earlier replacement inserted.
        foreach (var replacement in ColorReplacements)
        {
            if (replacement.IsHtmlFormat)
                originalHtml = ConvertHtml(originalHtml, replacement.Key, replacement.Color);
            else
                originalHtml = ConvertRGBA(originalHtml, replacement.Key, replacement.Color);
        }

        return originalHtml;
    }

    private static string ConvertHtml(string originalHtml, string colorStrToReplace, SolidColorBrush brush)
    {
        var color = System.Drawing.Color.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);

        // The color is built with FromArgb and is not a named color, so ToHtml writes #RRGGBB and
        // the brush's alpha is dropped.
        var hexValue = ColorTranslator.ToHtml(color);
        return originalHtml.Replace(colorStrToReplace, hexValue);
    }

    private static string ConvertRGBA(string originalHtml, string colorStrToReplace, SolidColorBrush brush)
    {
        // Only the brush's RGB is kept here; the brush's own alpha is ignored.
        var hexValue = $"rgba({brush.Color.R}, {brush.Color.G}, {brush.Color.B}, 0.15)";
        return originalHtml.Replace(colorStrToReplace, hexValue);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
} 
