/*
 * Decides which setting types get a direct value editor: bool, string, int, float, decimal,
 * double, Color, MapColorShortcuts and enums, with nullable forms unwrapped first so int? counts
 * like int.
 */
using Avalonia.Media;
using System;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Shared.ApplicationSettings.Presentation;

internal static class SettingsPresentationSupport
{
    public static Type GetValueType(Type type)
        => Nullable.GetUnderlyingType(type) ?? type;

    public static bool SupportsValueEditor(Type type)
    {
        Type valueType = GetValueType(type);
        return valueType == typeof(bool) ||
               valueType == typeof(string) ||
               valueType == typeof(int) ||
               valueType == typeof(float) ||
               valueType == typeof(decimal) ||
               valueType == typeof(double) ||
               valueType == typeof(Color) ||
               valueType == typeof(MapColorShortcuts) ||
               valueType.IsEnum;
    }
}
