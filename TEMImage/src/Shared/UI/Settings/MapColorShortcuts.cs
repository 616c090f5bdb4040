/*
 * Holds a fixed palette of ten colour slots, each a notifying property, plus a read-only Colors
 * list built from them in slot order. A change to any slot raises two notifications, one for the
 * slot and one for Colors, so bindings to either refresh. Colors carries JsonIgnore, so only the
 * ten slots are serialised.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Avalonia.Media;

namespace TEMImage.Shared.UI.Settings;

public sealed class MapColorShortcuts : INotifyPropertyChanged, ICloneable
{
    /// <summary>
    /// Slots one to eight are parsed from colour names when the object is created; slots nine and
    /// ten use Avalonia's predefined constants.
    /// </summary>
    private Color _color1 = Color.Parse("blue");
    private Color _color2 = Color.Parse("orange");
    private Color _color3 = Color.Parse("green");
    private Color _color4 = Color.Parse("red");
    private Color _color5 = Color.Parse("purple");
    private Color _color6 = Color.Parse("brown");
    private Color _color7 = Color.Parse("pink");
    private Color _color8 = Color.Parse("gray");
    private Color _color9 = Avalonia.Media.Colors.Black;
    private Color _color10 = Avalonia.Media.Colors.White;

    public Color Color1 { get => _color1; set => SetColor(ref _color1, value); }
    public Color Color2 { get => _color2; set => SetColor(ref _color2, value); }
    public Color Color3 { get => _color3; set => SetColor(ref _color3, value); }
    public Color Color4 { get => _color4; set => SetColor(ref _color4, value); }
    public Color Color5 { get => _color5; set => SetColor(ref _color5, value); }
    public Color Color6 { get => _color6; set => SetColor(ref _color6, value); }
    public Color Color7 { get => _color7; set => SetColor(ref _color7, value); }
    public Color Color8 { get => _color8; set => SetColor(ref _color8, value); }
    public Color Color9 { get => _color9; set => SetColor(ref _color9, value); }
    public Color Color10 { get => _color10; set => SetColor(ref _color10, value); }

    /// <summary>
    /// A new list is built on every read, so index 0 is Color1 and index 9 is Color10. Holding a
    /// returned list does not track later changes.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<Color> Colors =>
        [
            Color1,
            Color2,
            Color3,
            Color4,
            Color5,
            Color6,
            Color7,
            Color8,
            Color9,
            Color10,
        ];

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Copies each slot through its setter onto a new object that has no subscribers, so no event
    /// reaches anyone.
    /// </summary>
    public object Clone() => new MapColorShortcuts
    {
        Color1 = Color1,
        Color2 = Color2,
        Color3 = Color3,
        Color4 = Color4,
        Color5 = Color5,
        Color6 = Color6,
        Color7 = Color7,
        Color8 = Color8,
        Color9 = Color9,
        Color10 = Color10,
    };

    /// <summary>
    /// Setting Color3 to a different colour fires "Color3" and then "Colors". Setting the same
    /// colour fires neither.
    /// </summary>
    private void SetColor(ref Color field, Color value, [CallerMemberName] string? propertyName = null)
    {
        if (field == value)
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Colors)));
    }
}
