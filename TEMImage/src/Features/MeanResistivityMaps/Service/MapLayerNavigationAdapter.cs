/*
 * Exposes the coordinator's mean-resistivity layers to the map as items of layer index and center
 * depth, with direct selection and previous/next stepping. The constructor subscribes to the
 * coordinator's layer and selection events and then copies the current layers, so the list is
 * valid before any event arrives. A layer change rebuilds the cached list and then raises Changed,
 * while a selection change only raises Changed. The selection itself is not kept here; it is
 * always read from and written to the coordinator. Dispose detaches both handlers.
 */
using TEMImage.Features.MeanResistivityMaps.Domain.Utilities;
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Models;
using TEMImage.Shared.Contracts.Map;

namespace TEMImage.Features.MeanResistivityMaps.Service;

public sealed class MapLayerNavigationAdapter : IMapLayerNavigationContract, IDisposable
{
    private readonly IMeanResistivityMapsCoordinator _coordinator;
    private readonly MeanResistivityColorScaleSync _colorScaleSync;
    /// <summary>
    /// Replaced as a whole by SyncLayers, never edited in place, and kept in the coordinator's
    /// order, which is the order SelectPrev and SelectNext step through.
    /// </summary>
    private List<MapLayerItemDto> _layers = new();

    public MapLayerNavigationAdapter(
        IMeanResistivityMapsCoordinator coordinator,
        MeanResistivityColorScaleSync colorScaleSync)
    {
        _coordinator = coordinator;
        _colorScaleSync = colorScaleSync;

        _coordinator.LayersChanged += OnLayersChanged;
        _coordinator.SelectedLayerChanged += OnSelectedLayerChanged;

        SyncLayers(_coordinator.Layers);
    }

    public IReadOnlyList<MapLayerItemDto> Layers => _layers;

    public int? SelectedLayerIndex => _coordinator.SelectedLayer?.LayerIndex;

    public bool HasLayers => _layers.Count > 0;

    public bool HasActiveGridSet => _coordinator.ActiveGridSetId != null;

    public event Action? Changed;

    public void SelectLayer(int layerIndex) => _coordinator.SelectLayer(layerIndex);

    public void SelectPrev()
    {
        var currentIndex = SelectedLayerIndex;
        if (currentIndex == null || _layers.Count == 0)
        {
            return;
        }

        // This is a position in the cached list, not a layer number: with layers 0, 1 and 2 and
        // layer 1 selected, idx is 1 and layer 0 is chosen. Both -1 (not found) and 0 (already
        // first) stop here.
        var idx = _layers.FindIndex(l => l.LayerIndex == currentIndex.Value);
        if (idx <= 0)
        {
            return;
        }

        _coordinator.SelectLayer(_layers[idx - 1].LayerIndex);
    }

    public void SelectNext()
    {
        var currentIndex = SelectedLayerIndex;
        if (currentIndex == null || _layers.Count == 0)
        {
            return;
        }

        var idx = _layers.FindIndex(l => l.LayerIndex == currentIndex.Value);
        // -1 means the selected layer is not in the list, and the last position has no next layer.
        if (idx < 0 || idx >= _layers.Count - 1)
        {
            return;
        }

        _coordinator.SelectLayer(_layers[idx + 1].LayerIndex);
    }

    private void OnLayersChanged(IReadOnlyList<MeanResistivityMapLayer> layers)
    {
        SyncLayers(layers);
        // Raised after the sync, so handlers already see the new list.
        Changed?.Invoke();
    }

    private void OnSelectedLayerChanged(MeanResistivityMapLayer? selectedLayer)
        => Changed?.Invoke();

    private void SyncLayers(IReadOnlyList<MeanResistivityMapLayer>? layers)
    {
        var source = layers ?? Array.Empty<MeanResistivityMapLayer>();

        _layers = source
            .Select(l => new MapLayerItemDto(l.LayerIndex, ResolveCenterDepth(l, source)))
            .ToList();
    }

    /// <summary>
    /// Returns the layer's center depth in meters. Prefers the stored
    /// <see cref="MeanResistivityMapLayer.CenterDepthMeters"/>. Falls back to a
    /// recomputation from upper neighbours when the value is NaN.
    /// </summary>
    private static double ResolveCenterDepth(MeanResistivityMapLayer layer, IReadOnlyList<MeanResistivityMapLayer> layers)
    {
        if (!double.IsNaN(layer.CenterDepthMeters))
        {
            return layer.CenterDepthMeters;
        }

        // Despite the name, these are the stored center depths of every lower-numbered layer, in
        // index order.
        var upperThicknesses = layers
            .Where(l => l.LayerIndex < layer.LayerIndex)
            .OrderBy(l => l.LayerIndex)
            .Select(l => l.CenterDepthMeters)
            .ToList();

        // The estimate needs one value for each layer above. For layer 3 that means layers 0, 1
        // and 2; if layer 1 is missing only two values remain, so NaN is returned.
        if (upperThicknesses.Count != layer.LayerIndex)
        {
            return double.NaN;
        }

        return MeanResistivityGridUtilities.EstimateHalfSpaceCenterDepth(upperThicknesses);
    }

    public void Dispose()
    {
        _coordinator.LayersChanged -= OnLayersChanged;
        _coordinator.SelectedLayerChanged -= OnSelectedLayerChanged;
    }
}
