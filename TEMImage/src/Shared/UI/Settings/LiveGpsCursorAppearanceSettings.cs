/*
 * Stores the look of the live GPS cursor: fill and outline colours, diameter and outline
 * thickness. Every setter goes through SetValue, which raises PropertyChanged only when the value
 * really changes and gets the property name from CallerMemberName. Clone builds a fresh instance
 * through those setters. The new object has no subscribers yet, so nothing is notified, and the
 * original's handlers are not carried over.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Avalonia.Media;
using TEMImage.Shared.ApplicationSettings.Attributes;

namespace TEMImage.Shared.UI.Settings;

[AppSettingsCategory(
    CategoryNameKey = "LiveGpsCursorAppearance_CategoryName",
    DescriptionKey = "LiveGpsCursorAppearance_CategoryDescription")]
public sealed class LiveGpsCursorAppearanceSettings : ICloneable, INotifyPropertyChanged
{
    /// <summary>
    /// Defaults apply at construction; the fill colour is parsed from a hex string each time an
    /// instance is created.
    /// </summary>
    private Color _fillColor = Color.Parse("#337DFF");
    private Color _outlineColor = Colors.White;
    private double _diameter = 16;
    private double _outlineThickness = 2;

    [AppSettingValue(
        DisplayNameKey = "LiveGpsCursorAppearance_FillColor",
        DescriptionKey = "LiveGpsCursorAppearance_FillColor_Description")]
    public Color FillColor
    {
        get => _fillColor;
        set => SetValue(ref _fillColor, value);
    }

    [AppSettingValue(
        DisplayNameKey = "LiveGpsCursorAppearance_OutlineColor",
        DescriptionKey = "LiveGpsCursorAppearance_OutlineColor_Description")]
    public Color OutlineColor
    {
        get => _outlineColor;
        set => SetValue(ref _outlineColor, value);
    }

    /// <summary>
    /// The 4 to 80 range is declared only on the attribute, and the setter accepts any double. A
    /// step of 0.01 with format "0.00" gives the slider two decimals.
    /// </summary>
    [AppSettingValue(
        DisplayNameKey = "LiveGpsCursorAppearance_Diameter",
        DescriptionKey = "LiveGpsCursorAppearance_Diameter_Description",
        Minimum = 4,
        Maximum = 80,
        UseSlider = true,
        SliderStep = 0.01,
        SliderDisplayFormat = "0.00")]
    public double Diameter
    {
        get => _diameter;
        set => SetValue(ref _diameter, value);
    }

    [AppSettingValue(
        DisplayNameKey = "LiveGpsCursorAppearance_OutlineThickness",
        DescriptionKey = "LiveGpsCursorAppearance_OutlineThickness_Description",
        Minimum = 0,
        Maximum = 12,
        UseSlider = true,
        SliderStep = 0.01,
        SliderDisplayFormat = "0.00")]
    public double OutlineThickness
    {
        get => _outlineThickness;
        set => SetValue(ref _outlineThickness, value);
    }

    public object Clone() => new LiveGpsCursorAppearanceSettings
    {
        FillColor = FillColor,
        OutlineColor = OutlineColor,
        Diameter = Diameter,
        OutlineThickness = OutlineThickness,
    };

    public event PropertyChangedEventHandler? PropertyChanged;

    private void SetValue<T>(
        ref T field,
        T value,
        [CallerMemberName] string? propertyName = null)
    {
        // EqualityComparer<T>.Default compares Color and double by value, so setting the current
        // value again returns early with no event. For doubles, Equals treats NaN as equal to NaN,
        // so repeated NaN assignments notify only once.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        // The field is written before the event, so handlers read the new value. With no
        // subscribers, the null-conditional call does nothing.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
