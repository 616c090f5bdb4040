namespace TEMImage.Shared.Contracts.Map;

/// <summary>
/// Current map overlay stack and which overlay is active for stacking/reorder.
/// Most projects plot one overlay; the selected index drives move-up/down/top/bottom.
/// <see cref="Layers"/> follows the layer z-order (index 0 is topmost).
/// </summary>
public interface IMapLayerNavigationContract
{
    /// <summary>
    /// Index 0 is the topmost layer; SelectedLayerIndex is null when nothing is selected.
    /// </summary>
    IReadOnlyList<MapLayerItemDto> Layers { get; }

    int? SelectedLayerIndex { get; }

    bool HasLayers { get; }

    bool HasActiveGridSet { get; }

    /// <summary>
    /// Raised when the layer list or selection changes.
    /// </summary>
    event Action? Changed;

    void SelectLayer(int layerIndex);

    void SelectPrev();

    void SelectNext();
}
