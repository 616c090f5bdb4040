/*
 * Shortens a file path for display so that it fits an estimated pixel width, keeping the end of
 * the path behind a "..." prefix. A single-value binding takes the width from the converter
 * parameter, which may be an int, a double or an invariant-culture string. A multi-value binding
 * takes the width from the second bound value, which may be a double or an int. Both turn the
 * width into a character budget and pass it to FormatRecentDatabasePath. Converting back throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data.Converters;

namespace TEMImage.Features.Projects.Presentation.Converters;

/// <summary>
/// Converts a full OS path into a shortened display string suitable for recent files.
/// Supports width-aware truncation through either a static parameter or a binding value.
/// </summary>
public sealed class PathFormatterConverter : IValueConverter, IMultiValueConverter
{
    /// <summary>
    /// Budget is max(10, (width − 90) / 6.5) characters, or 60 when no usable width is given; e.g.
    /// 400 px gives 310 / 6.5 = 47.69, truncated to 47.
    /// </summary>
    private const double EstimatedPixelsPerCharacter = 6.5;
    private const double WidthSafetyPaddingPx = 90.0;
    private const int DefaultMaxDisplayLength = 60;
    private const int MinimumDisplayLength = 10;

    /// <inheritdoc />
    object? IValueConverter.Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Non-string or blank input is passed through unchanged here, unlike the multi-value path,
        // which yields an empty string.
        if (value is not string fullPath || string.IsNullOrWhiteSpace(fullPath))
        {
            return value;
        }

        int maxDisplayLength = DefaultMaxDisplayLength;
        if (TryGetWidthParameter(parameter, out double availableWidth))
        {
            double usableWidth = Math.Max(0.0, availableWidth - WidthSafetyPaddingPx);
            // The minimum keeps narrow widths readable: 100 px gives 10 / 6.5 = 1, which is raised
            // to 10.
            maxDisplayLength = Math.Max(MinimumDisplayLength, (int)(usableWidth / EstimatedPixelsPerCharacter));
        }

        return FormatRecentDatabasePath(fullPath, maxDisplayLength);
    }

    /// <inheritdoc />
    object? IMultiValueConverter.Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any missing, non-string or blank first value yields an empty string rather than the raw
        // value.
        if (values.Count == 0 || values[0] is not string fullPath || string.IsNullOrWhiteSpace(fullPath))
        {
            return string.Empty;
        }

        // A missing second value, or one that is not a positive double or int, falls back to the
        // default budget of 60.
        int maxDisplayLength = GetMaxDisplayLength(values.Count > 1 ? values[1] : null);
        return FormatRecentDatabasePath(fullPath, maxDisplayLength);
    }

    /// <inheritdoc />
    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static bool TryGetWidthParameter(object? parameter, out double width)
    {
        switch (parameter)
        {
            case int intWidth when intWidth > 0:
                width = intWidth;
                return true;
            case double doubleWidth when doubleWidth > 0.0:
                width = doubleWidth;
                return true;
            // Invariant culture means a dot is always the decimal separator, whatever the UI
            // culture is.
            case string text when double.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out double parsedWidth) && parsedWidth > 0.0:
                width = parsedWidth;
                return true;
            default:
                width = 0.0;
                return false;
        }
    }

    private static int GetMaxDisplayLength(object? availableWidth)
    {
        if (availableWidth is double width && width > 0.0)
        {
            double usableWidth = Math.Max(0.0, width - WidthSafetyPaddingPx);
            return Math.Max(MinimumDisplayLength, (int)(usableWidth / EstimatedPixelsPerCharacter));
        }

        if (availableWidth is int intWidth && intWidth > 0)
        {
            double usableWidth = Math.Max(0.0, intWidth - WidthSafetyPaddingPx);
            return Math.Max(MinimumDisplayLength, (int)(usableWidth / EstimatedPixelsPerCharacter));
        }

        return DefaultMaxDisplayLength;
    }

    private static string FormatRecentDatabasePath(string fullPath, int maxDisplayLength)
    {
        // Forward slashes become the platform separator and trailing separators of either kind are
        // dropped, so "C:/data/proj/" shows as "C:\data\proj" on Windows.
        string normalized = fullPath
            .Replace('/', System.IO.Path.DirectorySeparatorChar)
            .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

        if (maxDisplayLength <= 3)
        {
            return "...";
        }

        if (normalized.Length <= maxDisplayLength)
        {
            return normalized;
        }

        // The tail keeps the file name visible; an 80-character path with a budget of 47 keeps its
        // last 44 characters, so the result is 47 long.
        int tailLength = maxDisplayLength - 3;
        return "..." + normalized[^tailLength..];
    }
}
