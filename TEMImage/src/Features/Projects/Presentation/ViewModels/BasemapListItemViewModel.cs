using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

/// <summary>
/// List entry for one basemap layer; IsAvailable and IsUnavailableHintDismissed drive computed
/// properties that raise their own change notifications.
/// </summary>
public sealed class BasemapListItemViewModel : ObservableObject
{
    private bool _isChecked;
    private double _opacity;
    private bool _isAvailable;
    private bool _isUnavailableHintDismissed;

    public BasemapListItemViewModel(string name, bool isChecked, double opacity, string urlTemplate, bool isAvailable = true)
    {
        Name = name;
        // Constructor writes fields directly, so no change notifications fire during construction
        // and the initial opacity is not clamped.
        _isChecked = isChecked;
        _opacity = opacity;
        UrlTemplate = urlTemplate;
        _isAvailable = isAvailable;
    }

    public string Name { get; }

    public string UrlTemplate { get; }

    /// <summary>
    /// Name of the well-known provider this entry represents, if any.
    /// </summary>
    public string? KnownProviderName { get; init; }

    /// <summary>Whether this provider requires an API key to function.</summary>
    public bool RequiresApiKey { get; init; }

    public bool IsChecked
    {
        get => _isChecked;
        set => SetProperty(ref _isChecked, value);
    }

    public double Opacity
    {
        get => _opacity;
        set
        {
            // Out-of-range input is stored as the nearest bound, e.g. 1.7 becomes 1.0 and -0.2
            // becomes 0.0.
            var clamped = Math.Clamp(value, 0.0, 1.0);
            SetProperty(ref _opacity, clamped);
        }
    }

    public bool IsAvailable
    {
        get => _isAvailable;
        set
        {
            if (SetProperty(ref _isAvailable, value))
            {
                // IsUnavailable and ShowUnavailableActions are computed, so they are only
                // refreshed when this notification fires after a real change.
                OnPropertyChanged(nameof(IsUnavailable));
                OnPropertyChanged(nameof(ShowUnavailableActions));
            }
        }
    }

    public bool IsUnavailableHintDismissed
    {
        get => _isUnavailableHintDismissed;
        set
        {
            if (SetProperty(ref _isUnavailableHintDismissed, value))
            {
                // DisplayOpacity depends only on the dismissed flag, not on IsAvailable, so it is
                // raised here and not from IsAvailable.
                OnPropertyChanged(nameof(ShowUnavailableActions));
                OnPropertyChanged(nameof(DisplayOpacity));
            }
        }
    }

    public bool IsUnavailable => !IsAvailable;

    /// <summary>True when unavailable AND user has not dismissed the hint. Toggle UI on this property.</summary>
    public bool ShowUnavailableActions => IsUnavailable && !IsUnavailableHintDismissed;

    /// <summary>Opacity for UI display: 0.4 once the hint has been dismissed, otherwise fully opaque.</summary>
    public double DisplayOpacity => IsUnavailableHintDismissed ? 0.4 : 1.0;
}
