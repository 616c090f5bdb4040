using Avalonia.Data.Converters;

namespace TEMImage.Shared.UI.Converters;

/// <summary>Converters from a boolean to other values.</summary>
public static class BoolConverters
{
    /// <summary>Full opacity for true, half for false.</summary>
    public static readonly IValueConverter TrueIsOneElsePointFive = new FuncValueConverter<bool, double>(value => value ? 1.0 : 0.5);
}
