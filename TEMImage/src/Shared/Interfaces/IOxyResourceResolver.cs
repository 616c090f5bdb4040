using OxyPlot;

namespace TEMImage.Shared.Interfaces;

/// <summary>Reads theme colours and thicknesses as OxyPlot values.</summary>
public interface IOxyResourceResolver
{
    OxyColor GetBrushColor(string resourceKey, bool runOnUIThread = true);
    /// <summary>
    /// The fallback is used when the key cannot be resolved.
    /// </summary>
    OxyColor GetColor(string key, OxyColor? fallback = null, bool runOnUIThread = true);
    /// <summary>
    /// The Try variants report a missing key through their return value.
    /// </summary>
    bool TryGetColor(string key, out OxyColor color);
    OxyThickness GetThickness(string key, OxyThickness? fallback = null);
    bool TryGetThickness(string key, out OxyThickness thickness);
}
