using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Looks the bound key up in the application's resources for the current theme; a missing key
/// gives null.
/// </summary>
public sealed class KeyToResourceConverter : IValueConverter
{
    public static readonly KeyToResourceConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var application = Application.Current;
        if (value is null || application is null)
        {
            return null;
        }

        return application.TryFindResource(value, application.ActualThemeVariant, out var resource) ? resource : null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
