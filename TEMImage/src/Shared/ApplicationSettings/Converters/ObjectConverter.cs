using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace TEMImage.Shared.ApplicationSettings.Converters;

/// <summary>
/// Converter that converts between a specific type and object.
/// </summary>
public class ObjectConverter<T> : IValueConverter
{
    /// <summary>
    /// Any failed conversion gives default(T), for example 0 when T is int, instead of an exception
    /// during binding.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            if (value is T typedValue)
                return typedValue;

            // For other types, attempt to convert
            if (value is IConvertible convertible)
                return System.Convert.ChangeType(convertible, typeof(T), culture);

            return default(T);
        }
        catch
        {
            return default(T);
        }
    }

    /// <summary>
    /// If the conversion throws, returning DoNothing leaves the source property unchanged. A value
    /// that is neither T nor IConvertible is passed through as it is.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        try
        {
            if (value == null)
                return default(T)!;

            if (typeof(T).IsInstanceOfType(value))
                return value;

            // For other types, attempt to convert
            if (value is IConvertible convertible)
                return System.Convert.ChangeType(convertible, typeof(T), culture);

            return value;
        }
        catch
        {
            return BindingOperations.DoNothing;
        }
    }
}

/// <summary>
/// Factory methods for creating typed converters.
/// </summary>
public static class ObjectConverter
{
    /// <summary>
    /// Creates an ObjectConverter for the given type.
    /// </summary>
    public static IValueConverter FromType(Type type) =>
        (IValueConverter)Activator.CreateInstance(
            typeof(ObjectConverter<>).MakeGenericType(type))!;
}
