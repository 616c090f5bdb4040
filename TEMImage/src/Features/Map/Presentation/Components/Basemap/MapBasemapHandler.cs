using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Events.Interfaces;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Net;
using System.Text.RegularExpressions;

namespace TEMImage.Features.Map.Presentation.Components.Basemap;

/// <summary>
/// Keeps the basemap selection, the checked set, the stacking order and the attribution in step
/// with the settings options and the layer panel. Map work is requested through events, and results
/// come back through OnBaseMapLoaded and OnBaseMapLoadFailed.
/// </summary>
public sealed class MapBasemapHandler : INotifyPropertyChanged, IDisposable
{
	private readonly IGetBaseMapOptionsUseCase _getBaseMapOptions;
	private readonly IEventSystem _eventSystem;
	private bool _suppressProviderBroadcast;
	// Tracks the most recent basemap switch. Holds the target name, the base map that was
	// showing *before* the switch, and the active set at that moment. Cleared as soon as
	// the target is applied (OnBaseMapLoaded) or the target errors (OnBaseMapLoadFailed).
	private (string Target, string Shown, List<string> PreviousActive)? _pendingSwitch;

	public ObservableCollection<string> BaseMapNames { get; } = [];
	
	/// <summary>
	/// Names are compared case-insensitively everywhere. GetBaseMapOptionsUseCase numbers names
	/// that differ only by case, so each lookup key stays unique.
	/// </summary>
	private readonly Dictionary<string, BaseMapOption> _baseMapLookup = new(StringComparer.OrdinalIgnoreCase);
	private readonly HashSet<string> _activeBaseMapNames = new(StringComparer.OrdinalIgnoreCase);
	private string _activeAttribution = string.Empty;
	private string _selectedBaseMap = string.Empty;
	// Last base map confirmed to be on screen.
	private string _shownBaseMap = string.Empty;
	private string _basemapLoadError = string.Empty;
	private bool _hasBaseMapProviders;

	/// <summary>
	/// Holds names from the top of the stack down. A persisted order may list names that no longer
	/// exist; ReloadBaseMapOptions prunes them.
	/// </summary>
	internal List<string> BaseMapOrderTopDown { get; set; } = [];

	public event Action<BaseMapOption>? BaseMapRequested;
	public event Action<BaseMapOption, bool>? ToggleBaseMapRequested;
	public event Action<IReadOnlyList<string>>? ReorderBaseMapsRequested;
	public event Action<string, double>? SetBaseMapOpacityRequested;

	public string ActiveAttribution
	{
		get => _activeAttribution;
		private set
		{
			if (_activeAttribution == value)
				return;
			_activeAttribution = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ActiveAttribution)));
		}
	}

	public string SelectedBaseMap
	{
		get => _selectedBaseMap;
		set
		{
			if (_selectedBaseMap == value)
				return;

			_selectedBaseMap = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedBaseMap)));
			// The public setter always starts a switch, even from a binding. Internal paths that
			// must not switch assign _selectedBaseMap directly or call SelectWithoutApplying.
			ApplyBaseMap(value);
		}
	}

	public bool HasBaseMapProviders
	{
		get => _hasBaseMapProviders;
		private set
		{
			if (_hasBaseMapProviders == value)
				return;

			_hasBaseMapProviders = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBaseMapProviders)));
			// NeedsBasemapConfiguration is the inverse of this; broadcast the derived property
			// too so bindings to it update.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(NeedsBasemapConfiguration)));
		}
	}

	public bool NeedsBasemapConfiguration => !HasBaseMapProviders;

	// Most recent tile-provider load failure description. Surfaced to the UI as a dismissable
	// banner above the map; empty when there is no error (banner is hidden via HasBasemapLoadError).
	public string BasemapLoadError
	{
		get => _basemapLoadError;
		private set
		{
			if (_basemapLoadError == value)
				return;

			_basemapLoadError = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BasemapLoadError)));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasBasemapLoadError)));
		}
	}

	public bool HasBasemapLoadError => !string.IsNullOrEmpty(_basemapLoadError);

	public event PropertyChangedEventHandler? PropertyChanged;

	public MapBasemapHandler(
		IGetBaseMapOptionsUseCase getBaseMapOptions,
		IEventSystem eventSystem)
	{
		_getBaseMapOptions = getBaseMapOptions;
		_eventSystem = eventSystem;

		// Two distinct event sides:
		// - BasemapStateChangedEvent — layer-panel toggle/reorder/opacity from UI
		// - BasemapProvidersChangedEvent — settings broadcast triggers options reload
		_eventSystem.Subscribe<BasemapStateChangedEvent>(this, OnBasemapStateChanged);
		_eventSystem.Subscribe<BasemapProvidersChangedEvent>(this, OnBasemapProvidersChangedEvent);
	}

	/// <summary>
	/// A persisted order that is passed in replaces the current one before the reload, so the
	/// reload merges against it. Broadcasting after the reload lets listeners see the options as
	/// loaded.
	/// </summary>
	public void Initialize(List<string>? persistedOrder = null)
	{
		if (persistedOrder != null)
			BaseMapOrderTopDown = persistedOrder;

		ReloadBaseMapOptions(preferExistingSelection: false);
		BroadcastBaseMapOptions();
		ApplyBaseMap(_selectedBaseMap);
	}

	private void OnBasemapStateChanged(object? sender, BasemapStateChangedEvent e)
	{
		// An empty or missing item list changes nothing, so an empty message cannot clear the
		// checked set.
		if (e.Items == null || e.Items.Count == 0)
			return;

		if (e.OpacityOnly)
		{
			// Opacity-only path. Base map selection, active set, and order are unchanged.
			foreach (var item in e.Items)
			{
				var opacity = Math.Clamp(item.Opacity, 0.0, 1.0);
				SetBaseMapOpacityRequested?.Invoke(item.Name, opacity);
			}
			return;
		}

		// UI is the single source of truth when a basemap state event arrives (radio select
		// or checkbox toggle). Any pending switch is discarded.
		_pendingSwitch = null;

		_activeBaseMapNames.Clear();

		// A base map is checked iff it is a member of the active set.
		string? checkedTarget = null;
		foreach (BasemapItemState item in e.Items)
		{
			if (!item.IsChecked)
				continue;
			_activeBaseMapNames.Add(item.Name);
			// The first checked item in list order becomes the selection. When several are
			// checked, the topmost one wins.
			checkedTarget ??= item.Name;
		}

		var selectionChanged = false;
		if (checkedTarget != null && !string.Equals(_selectedBaseMap, checkedTarget, StringComparison.Ordinal))
		{
			_selectedBaseMap = checkedTarget;
			selectionChanged = true;
		}
		else if (checkedTarget == null && !string.IsNullOrEmpty(_selectedBaseMap))
		{
			_selectedBaseMap = string.Empty;
			selectionChanged = true;
		}

		if (selectionChanged)
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedBaseMap)));

		UpdateActiveAttributionFromSelection();

		// Adopt the UI's order
		var order = e.Items.Select(i => i.Name).ToList();
		// Reorder is raised before visibility and opacity, so the handlers see the final stack.
		ReorderBaseMapsRequested?.Invoke(order);

		// Apply visibility and opacity from UI state to Map
		foreach (var item in e.Items)
		{
			if (_baseMapLookup.TryGetValue(item.Name, out var baseMap))
			{
				ToggleBaseMapRequested?.Invoke(baseMap, item.IsChecked);
			}
		}

		foreach (var item in e.Items)
		{
			var opacity = Math.Clamp(item.Opacity, 0.0, 1.0);
			SetBaseMapOpacityRequested?.Invoke(item.Name, opacity);
		}

		// Panel state is treated as already on screen, with no load confirmation. That is why the
		// pending switch was dropped above.
		_shownBaseMap = _selectedBaseMap;
	}

	private void OnBasemapProvidersChangedEvent(object? sender, BasemapProvidersChangedEvent e)
	{
		// Set only while this instance raises its own broadcast. Without the check, the handler
		// would reload in response to its own message.
		if (_suppressProviderBroadcast)
			return;

		ReloadBaseMapOptions(preferExistingSelection: true);
	}

	internal void BroadcastBaseMapOptions()
	{
		// Guard against re-entrant reload loop: broadcast -> OnBasemapProvidersChangedEvent -> broadcast
		_suppressProviderBroadcast = true;
		try
		{
			// Guid.Empty is the sender id on every broadcast from here.
			var options = _getBaseMapOptions.Execute().Select(o => new BasemapOptionSnapshot(o.Name, o.Opacity, o.IsDefault)).ToList();
			_eventSystem.Raise(new BasemapProvidersChangedEvent(Guid.Empty, options));
		}
		finally
		{
			_suppressProviderBroadcast = false;
		}
	}

	internal void ReloadBaseMapOptions(bool preferExistingSelection)
	{
		// A fresh options load supersedes any earlier load error — surfaced latest-only,
		// cleared at the start of a new attempt.
		ClearBasemapLoadError();

		var existingSelection = preferExistingSelection ? _selectedBaseMap : string.Empty;
		var options = _getBaseMapOptions.Execute().ToList();

		_baseMapLookup.Clear();
		BaseMapNames.Clear();
		foreach (var option in options)
		{
			_baseMapLookup[option.Name] = option;
			BaseMapNames.Add(option.Name);
		}

		// Apply order: filter saved order to keep only names that still exist,
		// then append any new names not in the saved order.
		if (BaseMapOrderTopDown.Count == 0)
		{
			BaseMapOrderTopDown = BaseMapNames.ToList();
		}
		else
		{
			var ordered = BaseMapOrderTopDown.Where(name => _baseMapLookup.ContainsKey(name));
			// Example: saved order [B, Gone, A] with options [A, B, C] gives [B, A, C]. Kept names
			// keep their saved order and new names are appended in option order.
			var remaining = BaseMapNames.Where(name => !BaseMapOrderTopDown.Contains(name, StringComparer.OrdinalIgnoreCase));
			BaseMapOrderTopDown = ordered.Concat(remaining).ToList();
		}

		HasBaseMapProviders = options.Count > 0;

		// RemoveWhere rather than Clear: preserves the checked set across a settings reload.
		_activeBaseMapNames.RemoveWhere(name => !_baseMapLookup.ContainsKey(name));

		if (options.Count == 0)
		{
			_activeBaseMapNames.Clear();
			_shownBaseMap = string.Empty;
			ActiveAttribution = string.Empty;

			if (!string.IsNullOrEmpty(_selectedBaseMap))
			{
				_selectedBaseMap = string.Empty;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedBaseMap)));
			}

			return;
		}

		var defaultOption = options.FirstOrDefault(o => o.IsDefault);

		// A remembered selection wins only if it still exists. Otherwise the default option is
		// used, or the first option when none is marked default.
		var selected = string.IsNullOrWhiteSpace(existingSelection) || !_baseMapLookup.ContainsKey(existingSelection)
			? defaultOption?.Name ?? options[0].Name
			: existingSelection;

		if (!_baseMapLookup.ContainsKey(selected))
			selected = options[0].Name;

		var selectionChanged = _selectedBaseMap != selected;
		_selectedBaseMap = selected;
		if (selectionChanged)
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedBaseMap)));

		// Guarantees at least one active base map once options exist.
		if (_activeBaseMapNames.Count == 0)
			_activeBaseMapNames.Add(_selectedBaseMap);

		UpdateActiveAttributionFromSelection();
		// This starts a switch, which replaces the active set with just the selection. Only the
		// attribution computed before it is briefly multi-layer.
		ApplyBaseMap(_selectedBaseMap);
	}

	internal void ApplyBaseMap(string name)
	{
		// An unknown or empty name falls back to the first lookup entry. With no options at all,
		// nothing is applied.
		if (!_baseMapLookup.TryGetValue(name, out var baseMap))
			baseMap = _baseMapLookup.Values.FirstOrDefault();

		if (baseMap != null)
		{
			// Snapshot a new switch for revert-on-error. An existing snapshot is kept
			// when a re-entrant ApplyBaseMap fires before the current target has confirmed,
			// preserving the *real* pre-switch base map instead of overwriting it with the
			// target just chosen.
			_pendingSwitch = _pendingSwitch is { } p
				? (baseMap.Name, p.Shown ?? _shownBaseMap, p.PreviousActive ?? [.._activeBaseMapNames])
				: (baseMap.Name, _shownBaseMap, [.._activeBaseMapNames]);

			_activeBaseMapNames.Clear();
			_activeBaseMapNames.Add(baseMap.Name);
			UpdateActiveAttributionFromSelection();

			if (BaseMapRequested == null)
			{
				// No subscriber — treat as immediate success.
				OnBaseMapLoaded(baseMap.Name);
			}
			else
			{
				BaseMapRequested(baseMap);
			}
		}
	}

	// Success callback after the tiles for `providerName` have rendered.
	// Ignored unless it matches the in-flight target: it may be stale or belong to a
	// superseded switch.
	internal void OnBaseMapLoaded(string providerName)
	{
		if (_pendingSwitch is { } p && string.Equals(p.Target, providerName, StringComparison.OrdinalIgnoreCase))
		{
			// The target is on screen. _activeBaseMapNames already holds exactly it (the
			// switch path replaces the set with {target}), so only the bookkeeping is needed.
			_pendingSwitch = null;
			_shownBaseMap = providerName;
		}
	}

	public void ReapplySelectedBaseMap()
	{
		// Routing through ApplyBaseMap preserves revert-on-error behavior.
		ApplyBaseMap(_selectedBaseMap);
	}

	private void UpdateActiveAttributionFromSelection()
	{
		var attributions = _activeBaseMapNames
			.Select(name => _baseMapLookup.TryGetValue(name, out var baseMap) ? baseMap.Attribution : null)
			.Select(SanitizeAttribution)
			.Where(a => !string.IsNullOrWhiteSpace(a))
			.Distinct(StringComparer.OrdinalIgnoreCase)
			.ToList();

		ActiveAttribution = attributions.Count > 0
			? string.Join(" | ", attributions)
			: string.Empty;
	}

	// The attribution label does not interpret markup, so tags would show raw.
	// Normalise here: delete tags, decode entities, trim.
	private static string SanitizeAttribution(string? attribution)
	{
		if (string.IsNullOrWhiteSpace(attribution))
			return string.Empty;

		// Tags are stripped before entities are decoded. This keeps an encoded "&lt;b&gt;" as the
		// literal text "<b>" instead of removing it as a tag.
		var decoded = WebUtility.HtmlDecode(Regex.Replace(attribution, "<[^>]+>", string.Empty));
		return decoded.Trim();
	}

	// Failure callback for a tile-provider load. Ignored as a switch failure unless it matches
	// the in-flight target. On match: drop the failed target, restore the previous active set,
	// select the base map to fall back to. Either way the failure is surfaced to the UI as a
	// dismissable banner.
	internal void OnBaseMapLoadFailed(string providerName, string errorMessage)
	{
		if (_pendingSwitch is { } p && string.Equals(p.Target, providerName, StringComparison.OrdinalIgnoreCase))
		{
			// Revert to the base map shown before this load attempt, or none at all if there
			// was none.
			_pendingSwitch = null;
			_activeBaseMapNames.Clear();
			_activeBaseMapNames.UnionWith(p.PreviousActive);
			// Removing the failed provider matters when it was already in the previous active set,
			// for example on a reapply of the same map.
			_activeBaseMapNames.Remove(providerName);

			// SelectWithoutApplying updates the UI binding without calling ApplyBaseMap,
			// so no new switch is started.
			// Never re-select the provider that just failed — fall back to none instead.
			var fallback = string.Equals(p.Shown, providerName, StringComparison.OrdinalIgnoreCase) ? string.Empty : p.Shown;
			SelectWithoutApplying(fallback);
			_shownBaseMap = fallback;
		}
		else
		{
			// A stale or not-the-selected provider: just unmark the named provider.
			// If the failed provider was the selected one, fall back to none.
			_activeBaseMapNames.Remove(providerName);
			if (string.Equals(_selectedBaseMap, providerName, StringComparison.Ordinal))
				SelectWithoutApplying(string.Empty);
		}

		UpdateActiveAttributionFromSelection();
		// The banner is set after the revert, whether or not the failure matched the pending
		// switch.
		BasemapLoadError = string.Format(Resources.Basemap_LoadErrorFormat, providerName, errorMessage);
	}

	private void SelectWithoutApplying(string name)
	{
		if (_selectedBaseMap == name)
			return;
		// No PropertyChanged loop back into ApplyBaseMap, because the backing field is written
		// rather than the property.
		_selectedBaseMap = name;
		PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedBaseMap)));
	}

	internal void ClearBasemapLoadError() => BasemapLoadError = string.Empty;

	public void Dispose()
	{
		_eventSystem.Unsubscribe<BasemapStateChangedEvent>(this);
		_eventSystem.Unsubscribe<BasemapProvidersChangedEvent>(this);
	}
}
