/*
 * Holds the last shared x-cursor and compares it field by field with incoming CursorIntent values;
 * SameAs ignores SourceId, and two null positions count as equal.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Contracts.Plotting;

/// <summary>Latest x-cursor position in shared world coordinates; null clears it.</summary>
public readonly record struct SharedCursorState(
    double? XPosition, PlotSection Section, bool IsRelayed = false, CursorAxisMode? AxisMode = null)
{
    public bool IsActive => XPosition is not null;

    public bool SameAs(CursorIntent intent) =>
        Nullable.Equals(XPosition, intent.XPosition) && Section == intent.Section
        && IsRelayed == intent.IsRelayed && AxisMode == intent.AxisMode;
}
