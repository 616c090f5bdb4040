namespace TEMImage.Shared.Events.Events.Map;

/// <summary>
/// Immutable snapshot of one basemap entry's UI state for a single event publish.
/// </summary>
public sealed record BasemapItemState(string Name, bool IsChecked, double Opacity);

/// <summary>
/// Provides a full snapshot of basemap state for UI synchronization.
/// </summary>
public sealed class BasemapStateChangedEvent(
    IReadOnlyList<BasemapItemState> items,
    bool opacityOnly = false) : TEMImage.Shared.Events.Types.AppEventBase
{
    /// <summary>
    /// Full snapshot of every basemap entry, not a delta.
    /// </summary>
    public IReadOnlyList<BasemapItemState> Items { get; } = items;
    /// <summary>
    /// True when only opacity values changed, letting subscribers skip checked-state updates.
    /// </summary>
    public bool OpacityOnly { get; } = opacityOnly;
}
