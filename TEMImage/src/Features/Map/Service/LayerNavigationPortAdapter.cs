/*
 * Adapts the map layer navigation contract to the domain's navigation port. It keeps a cached list
 * of layer items, each holding an index and a centre depth, and rebuilds that list whenever the
 * contract reports a change. Selection commands and the layer flags pass straight through to the
 * contract.
 */
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Contracts.Map;

namespace TEMImage.Features.Map.Service;

public sealed class LayerNavigationPortAdapter : ILayerNavigationPort
{
    private readonly IMapLayerNavigationContract _contract;
    private IReadOnlyList<LayerNavigationItem> _layers = [];

    public event Action? Changed;

    public LayerNavigationPortAdapter(IMapLayerNavigationContract contract)
    {
        _contract = contract;
        // Subscribing and then syncing fills the cache at construction, and every later change
        // refreshes it.
        _contract.Changed += OnContractChanged;
        SyncLayers();
    }

    public IReadOnlyList<LayerNavigationItem> Layers => _layers;

    public LayerNavigationItem? SelectedLayer
    {
        get
        {
            if (_contract.SelectedLayerIndex is not { } idx) return null;
            // Matches by LayerIndex rather than by position. With cached indices 3 and 5 and
            // selection 5, the second item is returned. An index absent from the cache gives null.
            return _layers.FirstOrDefault(l => l.LayerIndex == idx);
        }
    }

    public bool HasLayers => _contract.HasLayers;
    public bool HasActiveGridSet => _contract.HasActiveGridSet;

    public void SelectLayer(int layerIndex) => _contract.SelectLayer(layerIndex);
    public void SelectPrev() => _contract.SelectPrev();
    public void SelectNext() => _contract.SelectNext();

    private void OnContractChanged()
    {
        // The cache is rebuilt before Changed is raised, so handlers read the fresh list.
        SyncLayers();
        Changed?.Invoke();
    }

    private void SyncLayers()
    {
        _layers = _contract.Layers
            .Select(l => new LayerNavigationItem(l.LayerIndex, l.CenterDepthMeters))
            .ToList();
    }
}
