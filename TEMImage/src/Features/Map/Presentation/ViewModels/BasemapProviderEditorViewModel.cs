/*
 * Holds the editable state of one basemap provider. FromSettings loads it from
 * BaseMapProviderSettings, the bound properties change it, TryValidate checks it and ToSettings
 * turns it back into settings. Changes to the provider fields call the owner's onChanged callback.
 * Setting IsDefault through the property also passes this instance to onDefaultRequested, while
 * SetDefaultIndicator sets the flag with neither callback. Each URL template change works out
 * again which optional fields show and whether the URL carries a literal key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Features.Map.Settings;

namespace TEMImage.Features.Map.Presentation.ViewModels;

public sealed partial class BasemapProviderEditorViewModel : ObservableObject
{
    private readonly Action _onChanged;
    private readonly Action<BasemapProviderEditorViewModel> _onDefaultRequested;
    /// <summary>
    /// True only while SetDefaultIndicator assigns IsDefault, so OnIsDefaultChanged returns before
    /// calling either callback.
    /// </summary>
    private bool _suspendDefaultNotification;

    public Guid Id { get; }

    [ObservableProperty] private string name = string.Empty;
    [ObservableProperty] private string urlTemplate = string.Empty;
    /// <summary>
    /// Set only by TryValidate when the template is blank, and cleared on every template change.
    /// </summary>
    [ObservableProperty] private string? urlError;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsApiKeyFieldVisible))]
    private string apiKey = string.Empty;
    [ObservableProperty] private string attribution = string.Empty;
    [ObservableProperty] private double opacity = 1d;
    [ObservableProperty] private decimal minZoom;
    [ObservableProperty] private decimal maxZoom = 25m;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSubdomainsFieldVisible))]
    private string subdomainsCsv = string.Empty;
    [ObservableProperty] private bool enabled = true;
    [ObservableProperty] private bool isDefault;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsApiKeyFieldVisible))]
    private bool showApiKey;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSubdomainsFieldVisible))]
    private bool showSubdomains;
    [ObservableProperty] private bool hasInlineApiKey;
    [ObservableProperty] private bool isOptionalSectionExpanded;
    [ObservableProperty] private bool isReferencedByCurrentProject;
    [ObservableProperty] private bool isPendingAddToCurrentProject;

    /// <summary>
    /// Matches a query parameter named like a key or token whose value does not start with '{'. For
    /// example, "?apikey=abc" matches, but "&amp;key={API_KEY}" does not.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex InlineApiKeyPattern =
        new(@"[?&](?:api[-_]?key|key|access[-_]?token|token|subscription-key)=(?!\{)[^&\s]+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// A stored key keeps its field visible even after {API_KEY} is removed from the template, so
    /// the key can still be edited or cleared.
    /// </summary>
    public bool IsApiKeyFieldVisible => ShowApiKey || !string.IsNullOrWhiteSpace(ApiKey);
    public bool IsSubdomainsFieldVisible => ShowSubdomains || !string.IsNullOrWhiteSpace(SubdomainsCsv);

    private BasemapProviderEditorViewModel(
        Guid id,
        Action<BasemapProviderEditorViewModel> onDefaultRequested,
        Action onChanged)
    {
        Id = id;
        _onDefaultRequested = onDefaultRequested;
        _onChanged = onChanged;
    }

    public static BasemapProviderEditorViewModel FromSettings(
        BaseMapProviderSettings provider,
        Action<BasemapProviderEditorViewModel> onDefaultRequested,
        Action onChanged)
    {
        // The callbacks are already attached when the initializer runs, so each assignment that
        // changes a value fires onChanged. Setting UrlTemplate before ApiKey can expand the
        // optional section while the key is still empty, which is why IsOptionalSectionExpanded is
        // reset to false last. An empty Guid in the settings gets a fresh id.
        var viewModel = new BasemapProviderEditorViewModel(
            provider.Id == Guid.Empty ? Guid.NewGuid() : provider.Id,
            onDefaultRequested,
            onChanged)
        {
            Name = provider.Name,
            UrlTemplate = provider.UrlTemplate,
            ApiKey = provider.ApiKey,
            Attribution = provider.Attribution,
            Opacity = provider.Opacity,
            MinZoom = provider.MinZoom,
            MaxZoom = provider.MaxZoom,
            SubdomainsCsv = provider.Subdomains is { Count: > 0 }
                ? string.Join(",", provider.Subdomains)
                : string.Empty,
            Enabled = provider.Enabled,
            IsOptionalSectionExpanded = false
        };
        return viewModel;
    }

    public void ExpandOptionalSection() => IsOptionalSectionExpanded = true;

    /// <summary>
    /// Lets the owner show or clear the default mark, for example when another provider becomes the
    /// default, without starting a new default request.
    /// </summary>
    public void SetDefaultIndicator(bool value)
    {
        _suspendDefaultNotification = true;
        IsDefault = value;
        _suspendDefaultNotification = false;
    }

    /// <summary>
    /// Blank or null text becomes empty after trimming. The zoom levels go through decimal.Round,
    /// which rounds halves to even: 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public BaseMapProviderSettings ToSettings() => new()
    {
        Id = Id,
        Name = Name?.Trim() ?? string.Empty,
        UrlTemplate = UrlTemplate?.Trim() ?? string.Empty,
        ApiKey = ApiKey?.Trim() ?? string.Empty,
        Attribution = Attribution?.Trim() ?? string.Empty,
        Opacity = Opacity,
        MinZoom = decimal.Round(MinZoom),
        MaxZoom = decimal.Round(MaxZoom),
        Subdomains = ParseSubdomains(),
        Enabled = Enabled
    };

    /// <summary>
    /// The checks run in a fixed order and the first failure is returned. Failures in opacity, zoom
    /// or key expand the optional section so the bad field is visible. For example, MinZoom 5 with
    /// MaxZoom 3 returns the zoom error.
    /// </summary>
    public bool TryValidate(out string? error)
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            error = Lang.Resources.Basemap_NameRequired;
            return false;
        }
        if (Opacity < 0 || Opacity > 1)
        {
            ExpandOptionalSection();
            error = Lang.Resources.Basemap_OpacityRange;
            return false;
        }
        if (MinZoom < 0 || MaxZoom < MinZoom)
        {
            ExpandOptionalSection();
            error = Lang.Resources.Basemap_InvalidZoomRanges;
            return false;
        }
        if (string.IsNullOrWhiteSpace(UrlTemplate))
        {
            UrlError = Lang.Resources.Basemap_UrlTemplateRequired;
            error = Lang.Resources.Basemap_UrlTemplateRequired;
            return false;
        }
        if (UrlTemplate.Contains("{API_KEY}", StringComparison.OrdinalIgnoreCase)
            && string.IsNullOrWhiteSpace(ApiKey))
        {
            ExpandOptionalSection();
            error = Lang.Resources.Basemap_ApiKeyRequired;
            return false;
        }
        error = null;
        return true;
    }

    /// <summary>
    /// Entries are trimmed, empties are dropped, and duplicates that differ only in case are
    /// dropped too. For example, "a, b,,A" gives ["a", "b"].
    /// </summary>
    private List<string> ParseSubdomains()
    {
        if (string.IsNullOrWhiteSpace(SubdomainsCsv))
        {
            return new List<string>();
        }
        return SubdomainsCsv
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    partial void OnNameChanged(string value) => _onChanged();

    /// <summary>
    /// The template decides which optional fields are offered. A template that needs a key while
    /// none is stored opens the optional section.
    /// </summary>
    partial void OnUrlTemplateChanged(string value)
    {
        UrlError = null;
        ShowApiKey = value?.Contains("{API_KEY}", StringComparison.OrdinalIgnoreCase) == true;
        ShowSubdomains = value?.Contains("{s}", StringComparison.OrdinalIgnoreCase) == true;
        HasInlineApiKey = !string.IsNullOrWhiteSpace(value) && InlineApiKeyPattern.IsMatch(value);
        if (ShowApiKey && string.IsNullOrWhiteSpace(ApiKey))
        {
            ExpandOptionalSection();
        }
        _onChanged();
    }

    partial void OnApiKeyChanged(string value) => _onChanged();

    partial void OnAttributionChanged(string value) => _onChanged();

    partial void OnOpacityChanged(double value) => _onChanged();

    partial void OnMinZoomChanged(decimal value) => _onChanged();

    partial void OnMaxZoomChanged(decimal value) => _onChanged();

    partial void OnSubdomainsCsvChanged(string value) => _onChanged();

    partial void OnEnabledChanged(bool value) => _onChanged();

    /// <summary>
    /// Clearing the flag only reports a change. Setting it to true also asks the owner to make this
    /// provider the default.
    /// </summary>
    partial void OnIsDefaultChanged(bool value)
    {
        if (_suspendDefaultNotification)
        {
            return;
        }
        _onChanged();
        if (value)
        {
            _onDefaultRequested(this);
        }
    }
}
