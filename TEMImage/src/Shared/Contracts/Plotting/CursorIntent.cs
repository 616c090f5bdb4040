using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.Plotting;

/// <summary>A canonical x-cursor sample in world units; null position clears the cursor.</summary>
public readonly record struct CursorIntent(Guid SourceId, double? XPosition, PlotSection Section,
    bool IsRelayed = false, CursorAxisMode? AxisMode = null);
