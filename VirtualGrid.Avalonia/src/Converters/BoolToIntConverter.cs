/*
 * Maps a bound bool or null to configurable integers for Avalonia bindings. ConvertBase picks
 * TrueValue, FalseValue or NullValue by the incoming value. When the matching setting is null, or
 * the value is neither bool nor null, it returns BindingOperations.DoNothing so the target keeps
 * its current value, or it passes the value through when UseDoNothingOverIncomingValue is false.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace VirtualGrid.Avalonia.Converters;

public class BoolToIntConverter : IValueConverter
{
    /// <summary>
    /// Each output is optional; null means that case has no mapping.
    /// </summary>
    public int? TrueValue { get; set; } = null;
    public int? FalseValue { get; set; } = null;
    public int? NullValue { get; set; } = null;

    /// <summary>
    /// Decides whether to pass the incoming value directly through (i.e. <see cref="IValueConverter.Convert"/>
    /// encountered a bool rather than int.) If true, the value to return will be replaced with
    /// <see cref="BindingOperations.DoNothing"/>.
    /// </summary>
    public bool UseDoNothingOverIncomingValue = true;

    private object? ConvertBase(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Example: TrueValue=1 and FalseValue unset gives true → 1 and false → DoNothing, or false
        // itself with pass-through. A boxed int such as 5 falls to the default arm.
        var retValue =
            value switch
            {
                bool when (bool)value => TrueValue is not null ? TrueValue
                    : (UseDoNothingOverIncomingValue ? BindingOperations.DoNothing : value),
                bool when !((bool)value) => FalseValue is not null ? FalseValue
                    : (UseDoNothingOverIncomingValue ? BindingOperations.DoNothing : value),
                null => NullValue is not null ? NullValue
                    : (UseDoNothingOverIncomingValue ? BindingOperations.DoNothing : value),
                _ => UseDoNothingOverIncomingValue ? BindingOperations.DoNothing : value,
            };
        return retValue;
    }

    /// <summary>
    /// Throws, so a binding through this converter cannot write back to its source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotImplementedException();
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var result = ConvertBase(value, targetType, parameter, culture);
        if (result is int iResult)
            return iResult;
        return result;
    }
}
