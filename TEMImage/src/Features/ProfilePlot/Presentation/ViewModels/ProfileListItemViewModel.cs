/*
 * Represents one profile row with a fixed id, name and model and layer counts, plus a checkbox.
 * Checking or unchecking raises a ProfileMapVisibilityChangedEvent, unless the change comes
 * through SetChecked with suppression requested.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.Events.Events.ProfilePlot;
using TEMImage.Shared.Events.Interfaces;

namespace TEMImage.Features.ProfilePlot.Presentation.ViewModels;

public sealed partial class ProfileListItemViewModel : ObservableObject
{
    private readonly IEventSystem _eventSystem;
    private bool _suppressEvents;

    public ProfileListItemViewModel(long profileId, string name, int nModels, int nLayers,
        bool isChecked, IEventSystem eventSystem)
    {
        ProfileId = profileId;
        Name = name;
        NModels = nModels;
        NLayers = nLayers;
        // Sets the backing field directly, so building the item raises no event.
        _isChecked = isChecked;
        _eventSystem = eventSystem;
    }

    public long ProfileId { get; }
    public string Name { get; }
    public int NModels { get; }
    public int NLayers { get; }

    [ObservableProperty] private bool _isChecked;

    public void SetChecked(bool value, bool suppressEvents)
    {
        if (IsChecked == value) return;
        // The flag only applies during the setter call below, because OnIsCheckedChanged reads it
        // synchronously; it is cleared right after.
        _suppressEvents = suppressEvents;
        IsChecked = value;
        _suppressEvents = false;
    }

    partial void OnIsCheckedChanged(bool value)
    {
        if (_suppressEvents) return;
        _eventSystem.Raise(new ProfileMapVisibilityChangedEvent(ProfileId, Name, value, false));
    }
}
