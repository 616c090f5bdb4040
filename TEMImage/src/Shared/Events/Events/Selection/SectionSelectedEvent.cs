using TEMImage.Shared.Types;

namespace TEMImage.Shared.Events.Events.Selection;

/// <summary>
/// Raised when the active iTEM2 page section changes.
/// </summary>
public sealed class SectionSelectedEvent(PlotSection section) : Types.AppEventBase
{
    /// <summary>
    /// Gets the active section.
    /// </summary>
    public PlotSection Section => section;
}
