using Mapsui;

namespace TEMImage.Features.MeanResistivityMaps.Service.Models;

/// <summary>
/// One fully-styled resistivity-map layer for a single integer depth layer: the
/// already-colorized PNG bytes plus the map box they span, along with the value
/// range used to color them.
/// </summary>
public sealed record MeanResistivityMapLayer(
    int LayerIndex,
    double CenterDepthMeters,
    byte[] PngBytes,
    MRect Extent,
    double LogMin,
    double LogMax,
    double MinResistivity,
    double MaxResistivity);
