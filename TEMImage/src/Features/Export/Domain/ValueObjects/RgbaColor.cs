namespace TEMImage.Features.Export.Domain.ValueObjects;

/// <summary>
/// One palette colour as 8-bit red, green, blue and alpha, free of any plotting library's colour type.
/// </summary>
public readonly record struct RgbaColor(byte R, byte G, byte B, byte A)
{
    /// <summary>The colour as KML writes it: alpha, blue, green, red in lower-case hex ("ff0000ff" is opaque red).</summary>
    public string ToKmlHex() => $"{A:x2}{B:x2}{G:x2}{R:x2}";
}
