/*
 * Maps a boolean binding to a SplitView display mode. True gives Inline, and false gives a
 * collapsed mode fixed per instance: the Compact instance uses CompactOverlay and the Standard
 * instance uses Overlay.
 */
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia;
using System.Globalization;

namespace MITEVEX.Views.Converters;

public class BoolToSplitViewDisplayModeConverter : IValueConverter
{
    public static IValueConverter Compact { get; } = new BoolToSplitViewDisplayModeConverter(true);
    public static IValueConverter Standard { get; } = new BoolToSplitViewDisplayModeConverter(false);

    private SplitViewDisplayMode _collapsedDisplayMode;

    private BoolToSplitViewDisplayModeConverter(bool compact)
    {
        _collapsedDisplayMode = compact ? SplitViewDisplayMode.CompactOverlay : SplitViewDisplayMode.Overlay;
    }

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool boolValue)
            return boolValue ? SplitViewDisplayMode.Inline : _collapsedDisplayMode;

        // Input that is not a bool, including null, leaves the target property unset instead of
        // picking a mode.
        return AvaloniaProperty.UnsetValue;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return AvaloniaProperty.UnsetValue;
    }
}
