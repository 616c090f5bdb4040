/*
 * Turns the stored basemap settings into one editor view model per provider and manages the list:
 * adding, removing, choosing the default and flagging providers for the open project. Editors
 * report back through HandleDefaultRequested and MarkDirty, which keep the default id, the
 * project-reference flags and the status text in step. UpdateInfo supplies the database state and
 * the names the current project already references. SaveAsync validates every editor, writes a new
 * settings snapshot, diffs provider names against those captured at load time, raises
 * BasemapProvidersChangedEvent and asks the host to close.
 */
namespace TEMImage.Features.Map.Presentation.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;
using TEMImage.Features.Map.Settings;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;

public partial class BasemapManagerViewModel : ObservableObject, IUpdateWithInfo
{
    private readonly ISetting<BaseMapSettings> _settings;
    private readonly IGetBaseMapOptionsUseCase _getBaseMapOptions;
    private readonly IEventSystem _eventSystem;
    private readonly ILogger<BasemapManagerViewModel> _logger;
    /// <summary>
    /// Guid.Empty means no default is chosen; loading and saving both replace it with the first
    /// provider's Id when the list is not empty.
    /// </summary>
    private Guid _defaultProviderId;
    private bool _hasCurrentProjectProviderSnapshot;
    /// <summary>
    /// Holds the trimmed names from the last UpdateInfo call. Matching is ordinal, so "OSM" and
    /// "osm" are different names.
    /// </summary>
    private readonly HashSet<string> _currentProjectProviderNames = new(StringComparer.Ordinal);
    /// <summary>
    /// Trimmed names captured by LoadFromSettings; SaveAsync diffs against them to find added and
    /// removed providers.
    /// </summary>
    private HashSet<string> _originalProviderNames = new(StringComparer.Ordinal);

    [ObservableProperty]
    private BasemapProviderEditorViewModel? _selectedProvider;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _isDatabaseOpen;

    public ObservableCollection<BasemapProviderEditorViewModel> Providers { get; } = [];

    public BasemapManagerViewModel(
        ISetting<BaseMapSettings> settings,
        IGetBaseMapOptionsUseCase getBaseMapOptions,
        IEventSystem eventSystem,
        ILogger<BasemapManagerViewModel> logger)
    {
        _logger = logger;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _getBaseMapOptions = getBaseMapOptions ?? throw new ArgumentNullException(nameof(getBaseMapOptions));
        _eventSystem = eventSystem ?? throw new ArgumentNullException(nameof(eventSystem));

        // The commands must exist before LoadFromSettings runs at the end of the constructor,
        // because selecting a provider and refreshing reference state both call
        // NotifyCanExecuteChanged on them.
        AddCustomProviderCommand = new RelayCommand(AddCustomProvider);
        RemoveProviderCommand = new RelayCommand(RemoveSelectedProvider, () => SelectedProvider is not null);
        AddProviderToCurrentProjectCommand = new RelayCommand<BasemapProviderEditorViewModel>(
            MarkProviderForCurrentProject,
            CanMarkProviderForCurrentProject);
        SetDefaultProviderCommand = new RelayCommand<BasemapProviderEditorViewModel>(
            SetDefaultProvider,
            CanSetDefaultProvider);
        SaveCommand = new AsyncRelayCommand(SaveAsync);
        // The bool tells the subscriber whether the dialog saved: false here, true at the end of
        // SaveAsync.
        CloseCommand = new RelayCommand(() =>
        {
            this.CloseRequested?.Invoke(this, false);
        });

        this.LoadFromSettings(settings.Value);
    }

    public void UpdateInfo(object info)
    {
        if (info is not MapsDialogInfo mapsInfo)
        {
            return;
        }

        // The change hook refreshes reference state only if the value actually changes, and then
        // it still sees the old names; the explicit refresh below uses the new ones.
        IsDatabaseOpen = mapsInfo.IsDatabaseOpen;
        _hasCurrentProjectProviderSnapshot = mapsInfo.CurrentProjectProviderNames is not null;
        // The old names are cleared first so they do not carry over. Blank entries are skipped and
        // the rest are trimmed to match GetProviderName, so " OSM " matches a provider named
        // "OSM".
        _currentProjectProviderNames.Clear();
        if (mapsInfo.CurrentProjectProviderNames is not null)
        {
            foreach (var name in mapsInfo.CurrentProjectProviderNames.Where(n => !string.IsNullOrWhiteSpace(n)))
            {
                _currentProjectProviderNames.Add(name.Trim());
            }
        }

        this.RefreshProjectReferenceState();

        // Each call with a non-empty PrefillName appends another editor; a null URL template
        // becomes an empty string.
        if (!string.IsNullOrEmpty(mapsInfo.PrefillName))
        {
            this.AddPrefilled(mapsInfo.PrefillName, mapsInfo.PrefillUrlTemplate ?? string.Empty);
        }
    }

    public event EventHandler<bool>? CloseRequested;

    public IRelayCommand AddCustomProviderCommand { get; }

    public IRelayCommand RemoveProviderCommand { get; }

    public IRelayCommand<BasemapProviderEditorViewModel> AddProviderToCurrentProjectCommand { get; }

    public IRelayCommand<BasemapProviderEditorViewModel> SetDefaultProviderCommand { get; }

    public IAsyncRelayCommand SaveCommand { get; }

    public IRelayCommand CloseCommand { get; }

    /// <summary>
    /// Enablement of the commands may depend on the selection, and the pending hint follows the
    /// selected provider.
    /// </summary>
    partial void OnSelectedProviderChanged(BasemapProviderEditorViewModel? value)
    {
        (RemoveProviderCommand as RelayCommand)?.NotifyCanExecuteChanged();
        AddProviderToCurrentProjectCommand.NotifyCanExecuteChanged();
        SetDefaultProviderCommand.NotifyCanExecuteChanged();
        UpdateSelectedProviderStatus();
    }

    /// <summary>
    /// The database flag gates CanMarkProviderForCurrentProject; RefreshProjectReferenceState
    /// notifies that command.
    /// </summary>
    partial void OnIsDatabaseOpenChanged(bool value)
    {
        this.RefreshProjectReferenceState();
    }

    private void LoadFromSettings(BaseMapSettings snapshot)
    {
        Providers.Clear();
        foreach (var providerSettings in snapshot.Providers)
        {
            var editor = BasemapProviderEditorViewModel.FromSettings(
                providerSettings,
                this.HandleDefaultRequested,
                this.MarkDirty);
            Providers.Add(editor);
        }

        _defaultProviderId = snapshot.DefaultProviderId;
        // Stored settings with no default fall back to the first provider, so any non-empty list
        // has exactly one indicator set.
        if (_defaultProviderId == Guid.Empty && Providers.Count > 0)
        {
            _defaultProviderId = Providers[0].Id;
        }

        foreach (var provider in Providers)
        {
            provider.SetDefaultIndicator(provider.Id == _defaultProviderId);
        }

        // Duplicate names after trimming collapse into one entry, so they count once in the
        // save-time diff.
        _originalProviderNames = Providers.Select(GetProviderName).ToHashSet(StringComparer.Ordinal);
        this.RefreshProjectReferenceState();
        SelectedProvider = Providers.FirstOrDefault();
        // Cleared after the selection is set, so loading ends with an empty status whatever the
        // selection hook wrote.
        StatusMessage = string.Empty;
    }

    /// <summary>
    /// Adds an editor with the localized default name and an empty URL template and selects it. The
    /// new provider is not made the default.
    /// </summary>
    private void AddCustomProvider()
    {
        var provider = new BaseMapProviderSettings
        {
            Name = Resources.Basemap_CustomProvider,
            UrlTemplate = string.Empty
        };

        var editor = BasemapProviderEditorViewModel.FromSettings(
            provider,
            this.HandleDefaultRequested,
            this.MarkDirty);
        Providers.Add(editor);
        SelectedProvider = editor;
        this.MarkDirty();
    }

    private void AddPrefilled(string name, string urlTemplate)
    {
        var provider = new BaseMapProviderSettings
        {
            Name = name,
            UrlTemplate = urlTemplate
        };

        var editor = BasemapProviderEditorViewModel.FromSettings(
            provider,
            this.HandleDefaultRequested,
            this.MarkDirty);
        Providers.Add(editor);
        SelectedProvider = editor;
        this.MarkDirty();
        // Set after MarkDirty, which clears the status and would otherwise erase this hint.
        StatusMessage = string.Format(Resources.Basemap_PrefillHint, name);
    }

    private void RemoveSelectedProvider()
    {
        if (SelectedProvider is null)
        {
            return;
        }

        var provider = SelectedProvider;
        Providers.Remove(provider);

        // Removing the default while others remain makes the first remaining provider the default.
        // For example, removing B from [A, B, C] with B as default makes A the default.
        if (provider.Id == _defaultProviderId && Providers.Count > 0)
        {
            _defaultProviderId = Providers[0].Id;
            Providers[0].SetDefaultIndicator(true);
        }

        // Selection moves to the first provider, not to the neighbour of the removed one, and
        // becomes null once the list is empty.
        SelectedProvider = Providers.FirstOrDefault();
        this.MarkDirty();
    }

    /// <summary>
    /// Called by editors and by SetDefaultProvider. Exactly the instance passed in, matched by
    /// reference, gets the indicator. The SetDefault command is notified because its CanExecute
    /// compares against _defaultProviderId.
    /// </summary>
    private void HandleDefaultRequested(BasemapProviderEditorViewModel provider)
    {
        _defaultProviderId = provider.Id;
        foreach (var editor in Providers)
        {
            editor.SetDefaultIndicator(ReferenceEquals(editor, provider));
        }

        SetDefaultProviderCommand.NotifyCanExecuteChanged();
    }

    private void SetDefaultProvider(BasemapProviderEditorViewModel? provider)
    {
        // The check is repeated because Execute can be called without CanExecute; when it passes,
        // provider is non-null.
        if (!CanSetDefaultProvider(provider))
        {
            return;
        }

        HandleDefaultRequested(provider!);
        SelectedProvider = provider;
        MarkDirty();
    }

    private bool CanSetDefaultProvider(BasemapProviderEditorViewModel? provider)
    {
        return provider is not null && provider.Id != _defaultProviderId;
    }

    /// <summary>
    /// Any edit may change a provider's name, so name matches against the project are recomputed.
    /// The pending hint is then shown again if the selected provider is still pending.
    /// </summary>
    private void MarkDirty()
    {
        StatusMessage = string.Empty;
        this.RefreshProjectReferenceState();
        UpdateSelectedProviderStatus();
    }

    /// <summary>
    /// Only sets the pending flag; the project reference is recorded by SaveAsync, and only if the
    /// database is still open then.
    /// </summary>
    private void MarkProviderForCurrentProject(BasemapProviderEditorViewModel? provider)
    {
        if (!CanMarkProviderForCurrentProject(provider))
        {
            return;
        }

        provider!.IsPendingAddToCurrentProject = true;
        SelectedProvider = provider;
        StatusMessage = Resources.Basemap_AddToCurrentProjectPendingHint;
        AddProviderToCurrentProjectCommand.NotifyCanExecuteChanged();
        SetDefaultProviderCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// A provider can be marked once, and only while a database is open.
    /// </summary>
    private bool CanMarkProviderForCurrentProject(BasemapProviderEditorViewModel? provider)
    {
        if (provider is null || provider.IsPendingAddToCurrentProject)
        {
            return false;
        }

        return this.IsDatabaseOpen;
    }

    private bool CanPersistPendingProjectReference(BasemapProviderEditorViewModel provider)
    {
        return provider.IsPendingAddToCurrentProject && this.IsDatabaseOpen;
    }

    private void RefreshProjectReferenceState()
    {
        foreach (var provider in this.Providers)
        {
            provider.IsReferencedByCurrentProject = this._currentProjectProviderNames.Contains(GetProviderName(provider));
        }

        this.AddProviderToCurrentProjectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The status is cleared only when it currently shows the pending hint, so validation errors
    /// and other messages stay visible.
    /// </summary>
    private void UpdateSelectedProviderStatus()
    {
        if (SelectedProvider?.IsPendingAddToCurrentProject == true)
        {
            StatusMessage = Resources.Basemap_AddToCurrentProjectPendingHint;
            return;
        }

        if (StatusMessage == Resources.Basemap_AddToCurrentProjectPendingHint)
        {
            StatusMessage = string.Empty;
        }
    }

    /// <summary>
    /// A provider is added automatically on save only if it is enabled, named, has a URL template,
    /// has an opacity from 0 to 1 (NaN fails the pattern), has MinZoom ≥ 0 and has MaxZoom ≥
    /// MinZoom. A template containing {API_KEY}, in any case, also needs a non-blank key; for
    /// example, {api_key} with a blank key fails.
    /// </summary>
    private static bool IsValidProjectReferenceProvider(BasemapProviderEditorViewModel provider)
    {
        if (!provider.Enabled ||
            string.IsNullOrWhiteSpace(provider.Name) ||
            string.IsNullOrWhiteSpace(provider.UrlTemplate))
        {
            return false;
        }

        var opacity = provider.Opacity;
        if (opacity is not (>= 0 and <= 1) ||
            provider.MinZoom < 0 ||
            provider.MaxZoom < provider.MinZoom)
        {
            return false;
        }

        return !provider.UrlTemplate.Contains("{API_KEY}", StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrWhiteSpace(provider.ApiKey);
    }

    private static string GetProviderName(BasemapProviderEditorViewModel provider)
    {
        return provider.Name?.Trim() ?? string.Empty;
    }

    private async Task SaveAsync()
    {
        foreach (var provider in this.Providers)
        {
            // The first editor that fails validation stops the save before anything is written and
            // is selected to show its error.
            if (!provider.TryValidate(out var error))
            {
                // Selected first: selecting a provider marked for the project shows the pending
                // hint, which must not replace the error.
                SelectedProvider = provider;
                StatusMessage = error;
                return;
            }
        }

        if (_defaultProviderId == Guid.Empty && Providers.Count > 0)
        {
            _defaultProviderId = Providers[0].Id;
            Providers[0].SetDefaultIndicator(true);
        }

        var snapshot = new BaseMapSettings
        {
            Providers = Providers.Select(p => p.ToSettings()).ToList(),
            DefaultProviderId = _defaultProviderId,
            Initialized = true
        };

        // Where the settings are stored after this depends on the ISetting implementation.
        _settings.Value = snapshot;

        var availableOptions = _getBaseMapOptions.Execute().Select(o => new BasemapOptionSnapshot(o.Name, o.Opacity, o.IsDefault)).ToList();
        // The diff is by trimmed name, so renaming "A" to "B" counts as adding B and removing A.
        var addedProviders = Providers.Where(p => !_originalProviderNames.Contains(GetProviderName(p))).ToList();
        var removedProviderNames = _originalProviderNames
            .Except(Providers.Select(GetProviderName), StringComparer.Ordinal)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToList();
        var persistedProjectReferenceNames = new HashSet<string>(StringComparer.Ordinal);

        // With a database open, every new provider that passes IsValidProjectReferenceProvider is
        // referenced automatically, alongside the ones marked pending. The set merges names that
        // appear in both.
        if (this.IsDatabaseOpen)
        {
            foreach (var provider in addedProviders.Where(IsValidProjectReferenceProvider))
            {
                persistedProjectReferenceNames.Add(GetProviderName(provider));
            }
        }

        foreach (var provider in Providers.Where(this.CanPersistPendingProjectReference))
        {
            persistedProjectReferenceNames.Add(GetProviderName(provider));
        }

        // Names are sent to the event only when a database is open and at least one name was
        // collected; otherwise the list argument is null.
        var addedProvidersToOpenProject = this.IsDatabaseOpen && persistedProjectReferenceNames.Count > 0;
        this._logger.LogInformation(
            "Basemap providers saved: {Count} providers, {AddedCount} added, {RemovedCount} removed, {ProjectReferenceCount} added to the open database",
            this.Providers.Count,
            addedProviders.Count,
            removedProviderNames.Count,
            addedProvidersToOpenProject ? persistedProjectReferenceNames.Count : 0);
        _eventSystem.Raise(new BasemapProvidersChangedEvent(
            _defaultProviderId,
            availableOptions,
            addedProvidersToOpenProject,
            addedProvidersToOpenProject ? persistedProjectReferenceNames.ToList() : null,
            removedProviderNames));
        StatusMessage = Resources.Basemap_SavedMessage;
        this.CloseRequested?.Invoke(this, true);
        // All the work above runs synchronously; this await only gives the async method something
        // to await.
        await Task.CompletedTask;
    }
}
