/*
 * Rebuilds and edits the project's ordered basemap list, a collection of item view models built
 * from the provider options and from saved per-name checked, opacity and order state.
 * ReloadBasemaps merges three sources: the current items, a persisted order passed in, and the
 * `_persistedBasemapOrderByName` map. It also re-links, auto-creates or marks unavailable any
 * saved entry whose provider is gone. Other methods let the user move, add, remove or re-link
 * items. Each edit publishes the order, and all but SetBasemapOpacity persist it. Item change
 * events drive map updates through OnBasemapPropertyChanged, which stays silent while
 * `_suppressBasemapEvents` is set during a rebuild.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Lang;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public partial class ProjectExplorerViewModel
{
    /// <summary>
    /// Rebuilds Basemaps from the given options and then raises the basemap state once. With
    /// preserveState, checked, opacity and order come from the current items; otherwise they come
    /// from persistedState, if given.
    /// </summary>
    private void ReloadBasemaps(
        IEnumerable<BaseMapOptionInfo> options,
        bool preserveState,
        IReadOnlyList<BasemapOrderEntry>? persistedState = null)
    {
        // Captured before Basemaps is cleared; it is one of the conditions that decide whether the
        // rebuilt order is persisted.
        var hadExistingBasemaps = Basemaps.Count > 0;
        // True only when the list is not being preserved and a non-empty saved state was supplied.
        // Together with preserveState, it switches the loop into "keep only known basemaps" mode.
        var restoredPersistedState = !preserveState &&
                                     persistedState is { Count: > 0 };
        var providersChanged = false;

        _logger.LogDebug(
            "Reloading basemaps (preserve state: {PreserveState}, restoring persisted: {RestoringPersistedState}, {Count} existing)",
            preserveState,
            restoredPersistedState,
            Basemaps.Count);

        // The flag stops OnBasemapPropertyChanged from raising or persisting while items are
        // created and rechecked below. The single RaiseBasemapState call after the block reports
        // the result.
        using (SuppressBasemapEvents())
        {
            // Maps each name to its checked and opacity values. When current items share a name,
            // the first one wins.
            var selectionState = preserveState
                ? Basemaps.GroupBy(item => item.Name, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key,
                        g => (g.First().IsChecked, g.First().Opacity),
                        StringComparer.Ordinal)
                : (persistedState?
                    .ToDictionary(item => item.Name, item => (item.IsChecked, item.Opacity),
                        StringComparer.Ordinal)
                   ??
                   new Dictionary<string, (bool IsChecked, double Opacity)>(
                       StringComparer.Ordinal));

            // Names in display order. Saved entries are sorted by SortOrder so that
            // BuildOrderedOptions can place known options first.
            var previousOrder = preserveState
                ? Basemaps.Select(item => item.Name).ToList()
                : (persistedState?.OrderBy(item => item.SortOrder)
                       .Select(item => item.Name)
                       .ToList() ??
                   new List<string>());

            Basemaps.Clear();

            // Options come out de-duplicated by name. Previously ordered names come first and new
            // ones follow.
            var orderedOptions = BuildOrderedOptions(options, previousOrder);
            // Used by the second loop to tell which saved entries have no option with their name.
            var optionByName = orderedOptions
                .GroupBy(option => option.Name, StringComparer.Ordinal)
                .ToDictionary(
                    g => g.Key,
                    g => g.First(),
                    StringComparer.Ordinal);
            var anyChecked = false;

            foreach (var option in orderedOptions)
            {
                // Selection state comes from this rebuild's inputs. The persisted entry comes from
                // the long-lived `_persistedBasemapOrderByName` map, which acts as a fallback.
                var hasSelectionState = selectionState.TryGetValue(option.Name, out var state);
                var hasPersistedEntry = _persistedBasemapOrderByName.TryGetValue(option.Name, out var persistedEntry);

                // Shared URL template: match entries by URL instead of name,
                // so an existing entry can be re-linked to a different provider.
                if (!hasPersistedEntry && !string.IsNullOrWhiteSpace(option.UrlTemplate))
                {
                    persistedEntry = _persistedBasemapOrderByName.Values
                        .FirstOrDefault(p => string.Equals(p.UrlTemplate, option.UrlTemplate, StringComparison.Ordinal));
                    hasPersistedEntry = persistedEntry != null;
                }

                // Options the user removed are always skipped. On a fresh load every other option
                // is shown. When preserving or restoring, only options with selection state or a
                // persisted entry (by name or URL) are kept, so unknown new providers stay hidden.
                var shouldKeepAvailable = !_removedBasemapNames.Contains(option.Name) &&
                                          (!(restoredPersistedState || preserveState) || hasSelectionState || hasPersistedEntry);
                if (!shouldKeepAvailable)
                {
                    continue;
                }

                // Precedence: selection state, then the persisted entry, then the option's
                // IsDefault.
                var isChecked = hasSelectionState
                    ? state.IsChecked
                    : hasPersistedEntry
                        ? persistedEntry!.IsChecked
                        : option.IsDefault;
                // Opacity follows the same precedence as isChecked, falling back to the option's
                // own opacity.
                var opacity = hasSelectionState
                    ? state.Opacity
                    : hasPersistedEntry
                        ? persistedEntry!.Opacity
                        : option.Opacity;
                // The option's URL wins. A blank option URL falls back to the persisted URL, or to
                // an empty string.
                var urlTemplate = string.IsNullOrWhiteSpace(option.UrlTemplate)
                    ? hasPersistedEntry ? persistedEntry!.UrlTemplate : string.Empty
                    : option.UrlTemplate;
                var item = new BasemapListItemViewModel(option.Name, isChecked, opacity, urlTemplate)
                {
                    IsUnavailableHintDismissed = _dismissedUnavailableBasemapHints.Contains(option.Name)
                };
                item.PropertyChanged += OnBasemapPropertyChanged;
                Basemaps.Add(item);
                if (isChecked)
                {
                    anyChecked = true;
                }
            }

            // Saved entries whose name matches no current option are handled in SortOrder, so they
            // are appended after the available items.
            foreach (var persisted in _persistedBasemapOrderByName.Values
                         .OrderBy(item => item.SortOrder)
                         .Where(item => !optionByName.ContainsKey(item.Name)))
            {
                // A persisted URL that now matches a still-available provider
                // re-links the basemap instead of leaving it unavailable.
                var urlMatch = !string.IsNullOrWhiteSpace(persisted.UrlTemplate)
                    ? optionByName.Values.FirstOrDefault(o =>
                        string.Equals(o.UrlTemplate, persisted.UrlTemplate, StringComparison.Ordinal))
                    : null;
                // The provider exists under another name. Its item takes over the saved checked
                // and opacity values instead of a new unavailable row being added.
                if (urlMatch != null)
                {
                    // The first loop may already have added the matched provider's item; if so it
                    // is updated rather than duplicated.
                    var existingMatch = Basemaps.FirstOrDefault(b =>
                        string.Equals(b.Name, urlMatch.Name, StringComparison.Ordinal));
                    if (existingMatch != null)
                    {
                        existingMatch.IsChecked = persisted.IsChecked;
                        existingMatch.Opacity = persisted.Opacity;
                    }
                    else
                    {
                        var matchItem = new BasemapListItemViewModel(
                            urlMatch.Name,
                            persisted.IsChecked,
                            persisted.Opacity,
                            urlMatch.UrlTemplate)
                        {
                            IsUnavailableHintDismissed = _dismissedUnavailableBasemapHints.Contains(persisted.Name)
                        };
                        matchItem.PropertyChanged += OnBasemapPropertyChanged;
                        Basemaps.Add(matchItem);
                    }
                    if (persisted.IsChecked)
                    {
                        anyChecked = true;
                    }
                    continue;
                }

                // A persisted URL that matches no active provider triggers an
                // automatic connection attempt using the persisted URL.
                if (!string.IsNullOrWhiteSpace(persisted.UrlTemplate))
                {
                    // A non-null result is treated as a newly registered provider, so
                    // providersChanged triggers a notification after the rebuild.
                    var created = _baseMapOptionsPort.TryAutoCreateProvider(persisted.Name, persisted.UrlTemplate);
                    if (created != null)
                    {
                        var createdItem = new BasemapListItemViewModel(
                            created.Name,
                            persisted.IsChecked,
                            persisted.Opacity,
                            created.UrlTemplate)
                        {
                            IsUnavailableHintDismissed = _dismissedUnavailableBasemapHints.Contains(persisted.Name)
                        };
                        createdItem.PropertyChanged += OnBasemapPropertyChanged;
                        Basemaps.Add(createdItem);
                        providersChanged = true;
                        if (persisted.IsChecked)
                        {
                            anyChecked = true;
                        }
                        continue;
                    }
                }

                // The fallback for entries with no match that could not be created. The item is
                // added unchecked and not available, and URL analysis supplies the provider and
                // API-key hints shown for it.
                var isUnavailableHintDismissed = _dismissedUnavailableBasemapHints.Contains(persisted.Name);
                var analysis = !string.IsNullOrWhiteSpace(persisted.UrlTemplate)
                    ? _baseMapOptionsPort.AnalyzeUrl(persisted.UrlTemplate)
                    : null;
                _logger.LogDebug(
                    "Basemap {Name} is unavailable: no matching local provider and it could not be auto-created",
                    persisted.Name);
                var item = new BasemapListItemViewModel(
                    persisted.Name,
                    false,
                    persisted.Opacity,
                    persisted.UrlTemplate,
                    isAvailable: false)
                {
                    KnownProviderName = analysis?.KnownProviderName,
                    RequiresApiKey = analysis?.RequiresApiKey ?? false,
                    IsUnavailableHintDismissed = isUnavailableHintDismissed
                };
                item.PropertyChanged += OnBasemapPropertyChanged;
                Basemaps.Add(item);
            }

            // Guarantees one visible basemap when possible. For example, with items
            // [Missing(unavailable), Street, Satellite] all unchecked, Street becomes checked. If
            // every item is unavailable, nothing is checked.
            if (!anyChecked && Basemaps.Count > 0)
            {
                var first = Basemaps.FirstOrDefault(b => b.IsAvailable);
                if (first != null)
                {
                    first.IsChecked = true;
                }
            }

            // Selection resets to the first row after every rebuild, including when the list is
            // empty (null).
            SelectedBasemap = Basemaps.FirstOrDefault();
            // A plain first load with no prior items and no saved state publishes the order
            // without persisting it.
            var hasBasemapOrderState = preserveState || restoredPersistedState || hadExistingBasemaps;
            PublishBasemapOrder(persist: hasBasemapOrderState);
        }

        // Runs after the suppression scope so that listeners see the finished list.
        if (providersChanged)
        {
            // Auto-created providers joined the shared set; make the rest of the
            // sidebar pick them up too.
            NotifyBasemapProvidersChanged();
        }

        RaiseBasemapState(opacityOnly: false);
    }

    /// <summary>
    /// Orders options by a previous name list. Names not in the options are ignored, and remaining
    /// options are appended. Example: options A, B, C with previous order C, X, A gives C, A, then
    /// B.
    /// </summary>
    private static List<BaseMapOptionInfo> BuildOrderedOptions(
        IEnumerable<BaseMapOptionInfo> options,
        IReadOnlyCollection<string> previousOrder)
    {
        // Duplicate names collapse to the first option, and every later lookup relies on this.
        var byName = options
            .GroupBy(o => o.Name, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // With no previous order, the de-duplicated options are returned without reordering.
        if (previousOrder.Count == 0)
        {
            return byName.Values.ToList();
        }

        var ordered = new List<BaseMapOptionInfo>(byName.Count);
        foreach (var name in previousOrder)
        {
            if (byName.TryGetValue(name, out var option))
            {
                ordered.Add(option);
                // Removing a placed option keeps it out of the appended remainder, so each option
                // appears once.
                byName.Remove(name);
            }
        }

        ordered.AddRange(byName.Values);
        return ordered;
    }

    /// <summary>
    /// Sets the suppression flag and returns a disposable that clears it, meant for a using block.
    /// </summary>
    private IDisposable SuppressBasemapEvents()
    {
        _suppressBasemapEvents = true;
        return new EventSuppression(() => _suppressBasemapEvents = false);
    }

    /// <summary>
    /// Turns item edits into map updates and persistence. Changes are ignored while suppressed and
    /// for unavailable items.
    /// </summary>
    private void OnBasemapPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not BasemapListItemViewModel item)
        {
            return;
        }

        if (_suppressBasemapEvents)
        {
            return;
        }

        if (!item.IsAvailable)
        {
            return;
        }

        // A checked change can alter which layers are shown, so a full state update is raised.
        if (e.PropertyName == nameof(BasemapListItemViewModel.IsChecked))
        {
            RaiseBasemapState(opacityOnly: false);
            PersistBasemapOrder();
            return;
        }

        // An opacity change only needs the lighter opacity-only update.
        if (e.PropertyName == nameof(BasemapListItemViewModel.Opacity))
        {
            RaiseBasemapState(opacityOnly: true);
            PersistBasemapOrder();
        }
    }

    /// <summary>
    /// Shifts the selected item by delta positions. Targets outside the list are ignored; for
    /// example, with 3 items and the selection at index 2, delta +1 gives 3 and nothing moves.
    /// </summary>
    private void MoveSelectedBasemap(int delta)
    {
        if (SelectedBasemap is null)
        {
            return;
        }

        var currentIndex = Basemaps.IndexOf(SelectedBasemap);
        var targetIndex = currentIndex + delta;
        if (targetIndex < 0 || targetIndex >= Basemaps.Count)
        {
            return;
        }

        Basemaps.Move(currentIndex, targetIndex);
        // Re-selects the moved item at its new index, then refreshes both move commands because
        // the item's neighbours have changed.
        SelectedBasemap = Basemaps[targetIndex];
        PublishBasemapOrder(persist: true);
        MoveBasemapUpCommand.NotifyCanExecuteChanged();
        MoveBasemapDownCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Uses the same bounds test as MoveSelectedBasemap, so the commands are enabled exactly when a
    /// move would happen.
    /// </summary>
    private bool CanMoveSelectedBasemap(int delta)
    {
        if (SelectedBasemap is null)
        {
            return false;
        }

        var idx = Basemaps.IndexOf(SelectedBasemap) + delta;
        return idx >= 0 && idx < Basemaps.Count;
    }

    /// <summary>
    /// Takes the selected basemap out of the project for good. Because its name goes into
    /// `_removedBasemapNames`, later reloads skip that option even when it is still offered.
    /// </summary>
    private void RemoveBasemapFromProject()
    {
        var target = SelectedBasemap;
        if (target is null)
        {
            return;
        }

        // Unsubscribing first keeps the detached item from driving map updates later.
        target.PropertyChanged -= OnBasemapPropertyChanged;
        Basemaps.Remove(target);
        _persistedBasemapOrderByName.Remove(target.Name);
        _dismissedUnavailableBasemapHints.Remove(target.Name);
        _removedBasemapNames.Add(target.Name);
        SelectedBasemap = Basemaps.FirstOrDefault();
        PublishBasemapOrder(persist: true);
    }

    /// <summary>
    /// Offers the providers not yet in the list, plus a provider-settings entry. A blank result
    /// counts as cancel. Choosing settings opens the manager with the current provider names
    /// instead of adding anything.
    /// </summary>
    private async Task AddBasemapToProjectAsync()
    {
        var allOptions = _baseMapOptionsPort.GetOptions();
        var existingNames = Basemaps.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
        var available = allOptions
            .Where(o => !existingNames.Contains(o.Name))
            .ToList();

        var items = available.Select(o => o.Name).ToList();
        items.Add(Resources.ProjectExplorer_ProviderSettings);

        var selection = await _dialogs.ShowActionSheetAsync(
            Resources.ProjectExplorer_AddBasemapToProject,
            Resources.Button_Cancel,
            null,
            items.ToArray());

        if (string.IsNullOrWhiteSpace(selection))
        {
            return;
        }

        if (selection == Resources.ProjectExplorer_ProviderSettings)
        {
            await _basemapManagerDialog.ShowAsync(GetCurrentBasemapProviderNames());
            return;
        }

        var selected = allOptions.FirstOrDefault(o => string.Equals(o.Name, selection, StringComparison.Ordinal));
        if (selected is null)
        {
            return;
        }

        // New items start unchecked with the provider's default opacity, so adding one does not
        // change what the map shows.
        var item = new BasemapListItemViewModel(
            selected.Name,
            isChecked: false,
            opacity: selected.Opacity,
            selected.UrlTemplate);
        item.PropertyChanged += OnBasemapPropertyChanged;
        // Clears any earlier removal so that reloads keep the re-added option.
        _removedBasemapNames.Remove(selected.Name);
        Basemaps.Add(item);
        SelectedBasemap = item;
        PublishBasemapOrder(persist: true);
    }

    /// <summary>
    /// Sets an item's opacity and raises a full state update rather than an opacity-only one.
    /// Unlike the other edits, it does not persist the order here.
    /// </summary>
    public void SetBasemapOpacity(BasemapListItemViewModel? item, double opacity)
    {
        if (item is null)
        {
            return;
        }

        item.Opacity = opacity;
        RaiseBasemapState(opacityOnly: false);
    }

    /// <summary>
    /// Links an unavailable item to a provider the user picks. Only providers with a URL template
    /// are offered; if there are none, a message is shown and nothing changes.
    /// </summary>
    private async Task ResolveUnavailableBasemapAsync(BasemapListItemViewModel? missing)
    {
        if (missing is null || missing.IsAvailable)
        {
            return;
        }

        var availableOptions = _baseMapOptionsPort.GetOptions()
            .Where(o => !string.IsNullOrWhiteSpace(o.UrlTemplate))
            .ToList();
        if (availableOptions.Count == 0)
        {
            await _dialogs.ShowAsync(
                "No available providers",
                "No local basemap providers are available to link. Add one in Provider Settings first.");
            return;
        }

        var selection = await _dialogs.ShowActionSheetAsync(
            "Use existing provider",
            "Cancel",
            null,
            availableOptions.Select(o => o.Name).ToArray());
        if (string.IsNullOrWhiteSpace(selection))
        {
            return;
        }

        var selected = availableOptions.FirstOrDefault(o => string.Equals(o.Name, selection, StringComparison.Ordinal));
        if (selected is null)
        {
            return;
        }

        // The item must still be in the list, because its index is where a replacement goes.
        var index = Basemaps.IndexOf(missing);
        if (index < 0)
        {
            return;
        }

        // If the chosen provider is already listed and available, the missing row is dropped
        // instead of creating a second entry with the same name.
        var existingAvailable = Basemaps.FirstOrDefault(b =>
            b.IsAvailable && string.Equals(b.Name, selected.Name, StringComparison.Ordinal));

        missing.PropertyChanged -= OnBasemapPropertyChanged;
        _dismissedUnavailableBasemapHints.Remove(missing.Name);
        // Forgetting the saved entry stops the reload from recreating the missing row by name.
        _persistedBasemapOrderByName.Remove(missing.Name);
        if (existingAvailable is not null)
        {
            Basemaps.Remove(missing);
            if (ReferenceEquals(SelectedBasemap, missing))
            {
                SelectedBasemap = existingAvailable;
            }
        }
        else
        {
            // The replacement takes the missing row's place in the order, starts checked and keeps
            // its opacity.
            var resolved = new BasemapListItemViewModel(
                selected.Name,
                isChecked: true,
                opacity: missing.Opacity,
                selected.UrlTemplate);
            resolved.PropertyChanged += OnBasemapPropertyChanged;
            Basemaps[index] = resolved;
            if (ReferenceEquals(SelectedBasemap, missing))
            {
                SelectedBasemap = resolved;
            }
        }

        PublishBasemapOrder(persist: true);
        // The order is persisted first; then the list is rebuilt from the current items with
        // preserveState, so the result goes through the usual filtering and the single-checked
        // fallback.
        ReloadBasemaps(_baseMapOptionsPort.GetOptions(), preserveState: true);
    }

    /// <summary>
    /// Removes an unavailable item after the user confirms. Its saved entry and dismissed hint are
    /// cleared. Unlike RemoveBasemapFromProject, the name is not added to `_removedBasemapNames`.
    /// </summary>
    private async Task RemoveUnavailableBasemapAsync(BasemapListItemViewModel? item)
    {
        if (item is null || item.IsAvailable)
        {
            return;
        }

        var confirm = await _dialogs.ShowConfirmAsync(
            "Remove basemap from project",
            $"Remove '{item.Name}' from this project's basemap order?",
            "Remove",
            "Cancel");
        if (!confirm)
        {
            return;
        }

        item.PropertyChanged -= OnBasemapPropertyChanged;
        // Captured before removal so the selection moves only when the removed item was the
        // selected one.
        var wasSelected = ReferenceEquals(SelectedBasemap, item);
        Basemaps.Remove(item);
        _dismissedUnavailableBasemapHints.Remove(item.Name);
        _persistedBasemapOrderByName.Remove(item.Name);
        if (wasSelected)
        {
            SelectedBasemap = Basemaps.FirstOrDefault();
        }

        PublishBasemapOrder(persist: true);
    }
}
