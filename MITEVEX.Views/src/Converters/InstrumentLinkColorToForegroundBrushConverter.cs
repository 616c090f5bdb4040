/*
 * Picks a text color to go with an InstrumentLinkColor background. Yellow gets a dark brush, and
 * every other member and any non-enum input get white.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using System.Globalization;

namespace MITEVEX.Views.Converters;

public class InstrumentLinkColorToForegroundBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not InstrumentLinkColor colorCode)
            return Brushes.White;

        IBrush foregroundBrush = colorCode switch
        {
            InstrumentLinkColor.Yellow => Brush.Parse("#121214"),
            _ => Brushes.White
        };

        return foregroundBrush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
