/*
 * Presents the layer list and current selection held by an ILayerNavigationPort as bindable state
 * for the view. The constructor routes the previous and next commands straight to the port,
 * subscribes to the port's Changed event and runs an initial sync. Selections made in the UI go
 * out through SelectedLayer to the port. Port changes come back in through SyncFromPort, which
 * rebuilds Layers only when indices or depths differ and then raises change notifications for
 * every derived property.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Shared.Localization.Interfaces;

namespace TEMImage.Features.Map.Presentation.Components.LayerNavigation;

public sealed class LayerNavigationViewModel : ObservableObject
{
    private readonly ILayerNavigationPort _port;
    private readonly ILocalizationService _l;
    private LayerNavigationItemViewModel? _selectedLayer;

    public LayerNavigationViewModel(ILayerNavigationPort port, ILocalizationService localization)
    {
        _port = port;
        _l = localization;
        PrevLayerCommand = new RelayCommand(_port.SelectPrev);
        NextLayerCommand = new RelayCommand(_port.SelectNext);
        _port.Changed += OnPortChanged;
        SyncFromPort();
    }

    public ObservableCollection<LayerNavigationItemViewModel> Layers { get; } = [];

    public LayerNavigationItemViewModel? SelectedLayer
    {
        get => _selectedLayer;
        set
        {
            // SetProperty returns false when the value is unchanged, so picking the same item
            // again does not call the port.
            if (!SetProperty(ref _selectedLayer, value))
                return;
            // A null selection, as when the list is cleared, is stored but never sent to the port.
            if (value is null)
                return;
            _port.SelectLayer(value.LayerIndex);
            OnPropertyChanged(nameof(LayerDepthText));
            OnPropertyChanged(nameof(HasPreviousLayer));
            OnPropertyChanged(nameof(HasNextLayer));
        }
    }

    public bool HasLayers => _port.HasLayers;

    public bool HasActiveGridSet => _port.HasActiveGridSet;

    /// <summary>
    /// Position is measured in Layers order, not by LayerIndex; IndexOf returns -1 for an item no
    /// longer in the list, which gives false.
    /// </summary>
    public bool HasPreviousLayer => SelectedLayer is not null && Layers.IndexOf(SelectedLayer) > 0;

    public bool HasNextLayer
    {
        get
        {
            if (SelectedLayer is null)
                return false;
            int idx = Layers.IndexOf(SelectedLayer);
            return idx >= 0 && idx < Layers.Count - 1;
        }
    }

    /// <summary>
    /// A NaN depth shows the not-available text; otherwise the depth has two decimals, so 12.345
    /// becomes 12.35.
    /// </summary>
    public string LayerDepthText => SelectedLayer is null || double.IsNaN(SelectedLayer.CenterDepthMeters)
        ? _l["Map_DepthNA"]
        : _l.GetString("Map_DepthMeters", SelectedLayer.CenterDepthMeters.ToString("F2"));

    public IRelayCommand PrevLayerCommand
    {
        get;
    }

    public IRelayCommand NextLayerCommand
    {
        get;
    }

    private void OnPortChanged() => SyncFromPort();

    private void SyncFromPort()
    {
        if (!HasSameLayers(_port.Layers))
        {
            Layers.Clear();
            foreach (LayerNavigationItem layer in _port.Layers)
            {
                // Labels count from one: LayerIndex 0 is shown as layer 1.
                Layers.Add(new LayerNavigationItemViewModel(layer.LayerIndex, layer.CenterDepthMeters,
                    _l.GetString("Map_LayerLabel", layer.LayerIndex + 1)));
            }
        }

        LayerNavigationItem? selected = _port.SelectedLayer;
        // Sets the field instead of the setter, so syncing never calls SelectLayer back on the
        // port. If no item has the port's index, the selection becomes null.
        _selectedLayer = selected is null
            ? null
            : Layers.FirstOrDefault(l => l.LayerIndex == selected.LayerIndex);
        OnPropertyChanged(nameof(SelectedLayer));
        OnPropertyChanged(nameof(HasLayers));
        OnPropertyChanged(nameof(HasActiveGridSet));
        OnPropertyChanged(nameof(HasPreviousLayer));
        OnPropertyChanged(nameof(HasNextLayer));
        OnPropertyChanged(nameof(LayerDepthText));
    }

    private bool HasSameLayers(
        IReadOnlyList<LayerNavigationItem> layers)
    {
        // Order matters, so the same items in another order count as changed. Equals is used
        // because it treats two NaN depths as equal, where == would not.
        return Layers.Count == layers.Count
               && Layers.Zip(layers).All(pair =>
                   pair.First.LayerIndex == pair.Second.LayerIndex
                   && pair.First.CenterDepthMeters.Equals(pair.Second.CenterDepthMeters));
    }
}
