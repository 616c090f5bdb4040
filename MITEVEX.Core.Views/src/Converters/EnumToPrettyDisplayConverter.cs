using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Avalonia.Data.Converters;

namespace MITEVEX.Core.Views.Converters;

/// <summary>
/// Shows an enum value by its [Description] when it has one, else by its name split into words:
/// PartiallyFilled gives "Partially Filled".
/// </summary>
public sealed class EnumToPrettyDisplayConverter : IValueConverter
{
    public static readonly EnumToPrettyDisplayConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not Enum enumValue)
        {
            return value?.ToString();
        }

        var name = enumValue.ToString();
        var description = enumValue.GetType().GetField(name)?.GetCustomAttribute<DescriptionAttribute>()?.Description;
        return description ?? DisplayFormatConverter.SplitOnCapitals(name.Replace('_', ' '));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
