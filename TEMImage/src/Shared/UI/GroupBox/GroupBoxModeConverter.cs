/*
 * One-way converter that yields true only when the bound value is a GroupBoxMode equal to
 * TargetMode. Any other mode, null or a non-mode value gives false, and converting back throws.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TEMImage.Shared.UI.GroupBox; 

public class GroupBoxModeConverter : IValueConverter
{
    public GroupBoxMode TargetMode { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is GroupBoxMode mode && mode == TargetMode;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
