using TEMImage.Features.Map.Domain.Entities;

namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Drives the map's chevrons + layer-stack peek effect. The map only renders chrome when
/// <see cref="HasLayers"/> is true, so implementations should return an empty list when
/// no user-facing layer navigation applies.
/// </summary>
public interface ILayerNavigationPort
{
    /// <summary>
    /// Ordered layer stack; the map's chevrons step through it by index.
    /// </summary>
    IReadOnlyList<LayerNavigationItem> Layers { get; }
    /// <summary>
    /// Null when nothing is selected, such as when the list is empty.
    /// </summary>
    LayerNavigationItem? SelectedLayer { get; }
    bool HasLayers { get; }
    /// <summary>
    /// Whether at least one layer in the stack is "active" — currently rendered on the
    /// map. For mean-resistivity gridsets, layers beyond the visibility cap (see
    /// <c>MeanResistivityMapSettings.MaxConcurrentLayerVisibilities</c>) appear in the
    /// list but aren't actually drawn, so this returns false when the user hasn't made a
    /// gridset active. The map uses this to show a "make this grid set active to display"
    /// hint in place of an empty canvas. Defaults to <see cref="HasLayers"/> for
    /// implementations that don't track per-layer activation.
    /// </summary>
    bool HasActiveGridSet => HasLayers;
    /// <summary>
    /// Raised when the list or selection changes, so the map can redraw its chrome.
    /// </summary>
    event Action? Changed;
    /// <summary>
    /// Selects by position in Layers.
    /// </summary>
    void SelectLayer(int layerIndex);
    /// <summary>
    /// Steps back one layer; what happens at the first layer is up to the implementation.
    /// </summary>
    void SelectPrev();
    void SelectNext();
}
