/*
 * Converts up to four bound values into an Avalonia CornerRadius or Thickness. Each value is
 * reduced to a double by AsDouble, and any missing position becomes 0. The ConverterParameter then
 * picks the result type, the binding's target type is the fallback, and anything else throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace TEMImage.Shared.Utilities.UIConverters;

/// <summary>
/// Four probably numeric bindings (left, top, right, bottom or top-left, top-right, bottom-left, bottom-right)
/// </summary>
public sealed class FourDoublesConverter : IMultiValueConverter
{
  /// <summary>
  /// Numbers widen to double, and a uniform Thickness or CornerRadius supplies its single side
  /// value. Any other type, including null, silently yields 0.
  /// </summary>
  private static double AsDouble(object v) => v switch
  {
    double d => d,
    float f  => f,
    int i    => i,
    Thickness t   => IsUniform(t) ? t.Left : throw new NotSupportedException("FourDoublesConverter only accepts uniform Thickness values as scalar inputs."),
    CornerRadius c => IsUniform(c) ? c.TopLeft : throw new NotSupportedException("FourDoublesConverter only accepts uniform CornerRadius values as scalar inputs."),
    _             => 0d
  };

  private static bool IsUniform(Thickness thickness) => thickness.Left == thickness.Top && thickness.Top == thickness.Right && thickness.Right == thickness.Bottom;

  private static bool IsUniform(CornerRadius cornerRadius) => cornerRadius.TopLeft == cornerRadius.TopRight && cornerRadius.TopRight == cornerRadius.BottomRight && cornerRadius.BottomRight == cornerRadius.BottomLeft;

  public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
  {
    // With fewer than four values the rest stay 0, so bindings of 4 and 8 give (4, 8, 0, 0).
    double v0 = values.Count > 0 ? AsDouble(values[0]!) : 0;
    double v1 = values.Count > 1 ? AsDouble(values[1]!) : 0;
    double v2 = values.Count > 2 ? AsDouble(values[2]!) : 0;
    double v3 = values.Count > 3 ? AsDouble(values[3]!) : 0;

    // Prefer explicit opt-in via ConverterParameter.
    if (string.Equals(parameter as string, "CornerRadius", StringComparison.OrdinalIgnoreCase))
      return new CornerRadius(v0, v1, v2, v3);

    // The name match ignores case, so "thickness" also selects this branch.
    if (string.Equals(parameter as string, "Thickness", StringComparison.OrdinalIgnoreCase))
      return new Thickness(v0, v1, v2, v3);

    // Fallbacks
    if (targetType == typeof(CornerRadius))
      return new CornerRadius(v0, v1, v2, v3);

    if (targetType == typeof(Thickness))
      return new Thickness(v0, v1, v2, v3);

    // Reached when neither the parameter nor targetType names a supported struct, for example a
    // target of type object.
    throw new NotSupportedException(
      $"FourDoublesConverter: unsupported targetType {targetType} (parameter='{parameter as string ?? ""}').");
  }
}
