/*
 * Keeps the explorer's basemap list in step with the stored project order, with provider changes
 * from settings and with basemaps that still need an API key. A provider-change event first drops
 * deleted providers. It then reloads the list in place, or, if the list is empty, loads the stored
 * order and rebuilds the list through the UI dispatcher. After a rebuild, unavailable basemaps
 * whose URL needs a key are grouped by host and the user is asked for one key per host.
 * _isPromptingForApiKeys and _suppressBasemapEvents hold back event handling while this runs, and
 * provider additions asked for meanwhile are queued and replayed when the prompt ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Events.Events.Map;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.Utilities;

namespace TEMImage.Features.Projects.Presentation.ViewModels;

public partial class ProjectExplorerViewModel : ObservableObject, IProjectExplorerHostViewModel, IDisposable
{
  /// <summary>
  /// Loads the stored order off the UI thread, then posts the rebuild to the dispatcher so the
  /// collection and the name lookup change there.
  /// </summary>
  private async Task RefreshBasemapsFromCurrentWorkspaceAsync()
  {
    try
    {
      IReadOnlyList<BasemapOrderEntry> persisted = await _reorderUseCase.LoadBasemapOrderAsync();

      _dispatcher.Post(() =>
      {
        // While a key prompt is open, the refresh is dropped, not queued.
        if (_isPromptingForApiKeys)
        {
          _logger.LogDebug("Skipped basemap refresh while prompting for API keys");
          return;
        }

        _logger.LogDebug("Refreshing basemaps with {Count} persisted entries", persisted.Count);

        // Rebuilt from scratch and keyed by name: blank names are skipped, and a later duplicate
        // overwrites an earlier one.
        _persistedBasemapOrderByName.Clear();
        foreach (BasemapOrderEntry entry in persisted)
        {
          if (string.IsNullOrWhiteSpace(entry.Name))
          {
            continue;
          }

          _persistedBasemapOrderByName[entry.Name] = entry;
        }

        // An empty stored list is passed as null rather than as an empty order; the key prompt
        // then starts without being awaited.
        ReloadBasemaps(_baseMapOptionsPort.GetOptions(), preserveState: false, persistedState: persisted.Count > 0 ? persisted : null);
        _ = PromptForMissingApiKeysAsync();
      });
    }
    catch (Exception ex)
    {
      // Catches only failures of the load; an exception inside the posted callback happens later
      // on the dispatcher and is not caught here.
      _logger.LogWarning(ex, "Failed to restore persisted basemap list state.");
    }
  }

  private async Task PromptForMissingApiKeysAsync()
  {
    // Both flags are set before the first await, so a second call made during the prompt returns
    // at once.
    if (_isPromptingForApiKeys || _hasPromptedForApiKeys)
    {
      return;
    }

    _isPromptingForApiKeys = true;
    _hasPromptedForApiKeys = true;
    try
    {
      List<BasemapListItemViewModel> unavailable = Basemaps
          .Where(b => b.IsUnavailable && !string.IsNullOrWhiteSpace(b.UrlTemplate))
          .ToList();

      if (unavailable.Count == 0)
      {
        return;
      }

      // Group unavailable basemaps by host so each API-key provider handles all its tiles at once.
      List<IGrouping<string, (BasemapListItemViewModel basemap, UrlAnalysisInfo info)>> domainGroups = unavailable
          .Select(b => (basemap: b, info: _baseMapOptionsPort.AnalyzeUrl(b.UrlTemplate)))
          .Where(x => x.info.RequiresApiKey)
          .GroupBy(x => x.info.Domain, StringComparer.OrdinalIgnoreCase)
          .ToList();

      // Unavailable basemaps whose URL needs no key leave nothing to prompt for.
      if (domainGroups.Count == 0)
      {
        return;
      }

      _logger.LogDebug(
          "Prompting for API keys for {DomainGroupCount} domains (unavailable basemaps: {Basemaps})",
          domainGroups.Count,
          string.Join(", ", unavailable.Select(b => b.Name)));

      bool resolved = false;
      foreach (IGrouping<string, (BasemapListItemViewModel basemap, UrlAnalysisInfo info)> group in domainGroups)
      {
        string domain = group.Key;
        // Falls back to the host when the URL analysis names no known provider.
        string providerName = group.First().info.KnownProviderName ?? domain;
        string basemapNames = string.Join(", ", group.Select(x => x.basemap.Name));

        string apiKey;
        try
        {
          // Basemaps A and B on the same host form one group, so one prompt covers both and its
          // key is used to create both providers.
          apiKey = await PromptOrSelectApiKeyAsync(domain, providerName, basemapNames);
        }
        catch (Exception ex)
        {
          _logger.LogError(ex, "API key prompt failed for host {Host}", domain);
          // A failed prompt skips only this host; the other groups are still asked.
          continue;
        }

        if (string.IsNullOrWhiteSpace(apiKey))
        {
          _logger.LogDebug("No API key entered for host {Host}; skipping basemaps {BasemapNames}", domain, basemapNames);
          continue;
        }

        foreach ((BasemapListItemViewModel basemap, _) in group)
        {
          try
          {
            _baseMapOptionsPort.CreateProviderFromUrl(basemap.Name, basemap.UrlTemplate, apiKey);
          }
          catch (Exception ex)
          {
            _logger.LogError(ex, "Failed to create basemap provider {BasemapName}", basemap.Name);
            continue;
          }

          // Looks the basemap up again by ordinal name and checks that item when found; otherwise
          // the captured instance is checked.
          BasemapListItemViewModel refreshed = Basemaps.FirstOrDefault(b => string.Equals(b.Name, basemap.Name, StringComparison.Ordinal));
          if (refreshed != null)
          {
            refreshed.IsChecked = true;
            continue;
          }

          basemap.IsChecked = true;
        }

        // Marked after any key is entered, even if every provider creation in this group failed.
        resolved = true;
      }

      if (resolved)
      {
        // Set around the notification so OnBasemapProvidersChanged ignores the event this change
        // raises; the finally block clears it even if notifying throws.
        _suppressBasemapEvents = true;
        try
        {
          NotifyBasemapProvidersChanged();
        }
        finally
        {
          _suppressBasemapEvents = false;
        }

        ReloadBasemaps(_baseMapOptionsPort.GetOptions(), preserveState: true);
        _logger.LogDebug("Reloaded basemaps after API key entry: {Basemaps}", string.Join(", ", Basemaps.Select(b => $"{b.Name}(avail={b.IsAvailable},chk={b.IsChecked})")));
      }
    }
    finally
    {
      // Cleared before the queue is replayed, so the replay's posted callback does not queue the
      // names again.
      _isPromptingForApiKeys = false;
      AddQueuedProvidersToProjectAfterApiKeyPrompt();
    }
  }

  /// <summary>
  /// Ignores events while suppressed or prompting; otherwise removals are applied before any reload
  /// or addition.
  /// </summary>
  private void OnBasemapProvidersChanged(object sender, BasemapProvidersChangedEvent e)
  {
    if (_suppressBasemapEvents || _isPromptingForApiKeys)
    {
      _logger.LogDebug("Ignored basemap provider change (suppressed: {Suppress}, prompting for API keys: {Prompting})", _suppressBasemapEvents, _isPromptingForApiKeys);
      return;
    }

    RemoveProvidersDeletedFromSettings(e.RemovedProviderNames);

    // An empty list has no state to preserve, so the stored order is loaded first, either to add
    // the new providers or to rebuild the whole list.
    if (Basemaps.Count == 0)
    {
      if (e.AddNewToProject)
      {
        _ = AddNewProvidersToProjectFromStorageAsync(e.NewProviderNames);
        return;
      }

      _ = RefreshBasemapsFromCurrentWorkspaceAsync();
      return;
    }

    // Reload the basemap list from the current basemap options.
    ReloadBasemaps(_baseMapOptionsPort.GetOptions(), preserveState: true);

    if (e.AddNewToProject)
    {
      AddNewProvidersToProject(e.NewProviderNames);
    }
  }

  private void RemoveProvidersDeletedFromSettings(IReadOnlyList<string> providerNames)
  {
    // Null or empty input changes nothing; blank names are then filtered out too.
    if (providerNames == null || providerNames.Count <= 0)
    {
      return;
    }

    HashSet<string> namesToRemove = providerNames
        .Where(name => !string.IsNullOrWhiteSpace(name))
        .ToHashSet(StringComparer.Ordinal);

    if (namesToRemove.Count == 0)
    {
      return;
    }

    List<BasemapListItemViewModel> removedBasemaps = Basemaps
        .Where(basemap => namesToRemove.Contains(basemap.Name))
        .ToList();

    foreach (BasemapListItemViewModel basemap in removedBasemaps)
    {
      // Unsubscribes before removal so a removed item no longer reaches OnBasemapPropertyChanged.
      basemap.PropertyChanged -= OnBasemapPropertyChanged;
      Basemaps.Remove(basemap);
    }

    foreach (string name in namesToRemove)
    {
      _persistedBasemapOrderByName.Remove(name);
      _dismissedUnavailableBasemapHints.Remove(name);
      // Recording the name keeps a later add-all call from bringing the provider back.
      _removedBasemapNames.Add(name);
    }

    if (SelectedBasemap != null && namesToRemove.Contains(SelectedBasemap.Name))
    {
      SelectedBasemap = Basemaps.FirstOrDefault();
    }

    // Publishing with persist writes the new order. If nothing was listed, stored entries may
    // still name the deleted providers, so they are cleared from storage directly.
    if (removedBasemaps.Count > 0)
    {
      PublishBasemapOrder(persist: true);
      return;
    }

    _ = RemoveProviderReferencesFromDatabaseAsync(namesToRemove);
  }

  private async Task RemoveProviderReferencesFromDatabaseAsync(IReadOnlySet<string> providerNames)
  {
    try
    {
      IReadOnlyList<BasemapOrderEntry> persisted = await _reorderUseCase.LoadBasemapOrderAsync();
      List<BasemapOrderEntry> updated = persisted
          .Where(entry => !providerNames.Contains(entry.Name))
          .ToList();

      // Saves only when an entry was actually filtered out.
      if (updated.Count != persisted.Count)
      {
        await _reorderUseCase.SaveBasemapOrderAsync(updated);
      }
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to remove deleted basemap providers from the current database.");
    }
  }

  /// <summary>
  /// Null onlyNames adds every option not yet listed, except removed ones. Explicit names are taken
  /// out of the removed set first, so a provider removed earlier is skipped by a null call but
  /// re-added, unchecked, by a call that names it.
  /// </summary>
  private void AddNewProvidersToProject(IReadOnlyList<string> onlyNames)
  {
    HashSet<string> existingNames = Basemaps.Select(b => b.Name).ToHashSet(StringComparer.Ordinal);
    IReadOnlyList<BaseMapOptionInfo> options = _baseMapOptionsPort.GetOptions();
    bool explicitProviderNames = onlyNames != null;

    if (explicitProviderNames)
    {
      foreach (string name in onlyNames.Where(name => !string.IsNullOrWhiteSpace(name)))
      {
        _removedBasemapNames.Remove(name);
      }
    }

    foreach (BaseMapOptionInfo info in options.Where(o =>
        !existingNames.Contains(o.Name)
        && (explicitProviderNames || !_removedBasemapNames.Contains(o.Name))
        && (onlyNames == null || onlyNames.Contains(o.Name, StringComparer.Ordinal))))
    {
      _removedBasemapNames.Remove(info.Name);

      BasemapListItemViewModel basemap = new(info.Name, isChecked: false, opacity: info.Opacity, urlTemplate: info.UrlTemplate, isAvailable: true);
      basemap.PropertyChanged += OnBasemapPropertyChanged;
      Basemaps.Add(basemap);
    }

    // Nothing is removed in this method, so a larger count means at least one basemap was added.
    if (Basemaps.Count > existingNames.Count)
    {
      PublishBasemapOrder(persist: true);
    }
  }

  private async Task AddNewProvidersToProjectFromStorageAsync(IReadOnlyList<string> onlyNames)
  {
    try
    {
      IReadOnlyList<BasemapOrderEntry> persisted = await _reorderUseCase.LoadBasemapOrderAsync();

      _dispatcher.Post(() =>
      {
        try
        {
          // During a prompt the request is queued and replayed by
          // AddQueuedProvidersToProjectAfterApiKeyPrompt.
          if (_isPromptingForApiKeys)
          {
            QueueProvidersToAddAfterApiKeyPrompt(onlyNames);
            _logger.LogDebug("Queued basemap providers to add to the project after the API key prompt");
            return;
          }

          _persistedBasemapOrderByName.Clear();
          foreach (BasemapOrderEntry entry in persisted)
          {
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
              continue;
            }

            _persistedBasemapOrderByName[entry.Name] = entry;
          }

          // Rebuilds from storage only when the list is empty and stored entries exist, so the
          // additions below keep the saved order.
          if (Basemaps.Count == 0 && persisted.Count > 0)
          {
            ReloadBasemaps(_baseMapOptionsPort.GetOptions(), preserveState: false, persistedState: persisted);
          }

          AddNewProvidersToProject(onlyNames);
        }
        catch (Exception ex)
        {
          _logger.LogWarning(ex, "Failed to add basemap providers to the current project on the UI thread.");
        }
      });
    }
    catch (Exception ex)
    {
      _logger.LogWarning(ex, "Failed to load basemap project state before adding providers to the current project.");
    }
  }

  private void QueueProvidersToAddAfterApiKeyPrompt(IReadOnlyList<string> onlyNames)
  {
    // Null means add all, which covers any named request, so the name set is cleared and later
    // named requests are ignored until the queue is replayed.
    if (onlyNames == null)
    {
      _addAllProvidersToProjectAfterApiKeyPrompt = true;
      _providerNamesToAddToProjectAfterApiKeyPrompt.Clear();
      return;
    }

    if (_addAllProvidersToProjectAfterApiKeyPrompt)
    {
      return;
    }

    foreach (string name in onlyNames.Where(name => !string.IsNullOrWhiteSpace(name)))
    {
      _providerNamesToAddToProjectAfterApiKeyPrompt.Add(name);
    }
  }

  private void AddQueuedProvidersToProjectAfterApiKeyPrompt()
  {
    if (!_addAllProvidersToProjectAfterApiKeyPrompt && _providerNamesToAddToProjectAfterApiKeyPrompt.Count == 0)
    {
      return;
    }

    // Leaving this null tells AddNewProvidersToProjectFromStorageAsync to add all providers.
    IReadOnlyList<string> onlyNames = null;
    if (!_addAllProvidersToProjectAfterApiKeyPrompt)
    {
      onlyNames = _providerNamesToAddToProjectAfterApiKeyPrompt.ToArray();
    }

    // The queue is reset before the replay starts, so new requests start a fresh queue.
    _addAllProvidersToProjectAfterApiKeyPrompt = false;
    _providerNamesToAddToProjectAfterApiKeyPrompt.Clear();
    _ = AddNewProvidersToProjectFromStorageAsync(onlyNames);
  }

  private Task OpenBasemapManagerAsync()
  {
    return _basemapManagerDialog.ShowAsync(GetCurrentBasemapProviderNames());
  }

  /// <summary>
  /// Passes the dialog the listed names, without blanks or ordinal duplicates.
  /// </summary>
  private IReadOnlyCollection<string> GetCurrentBasemapProviderNames()
  {
    return Basemaps
        .Select(b => b.Name)
        .Where(name => !string.IsNullOrWhiteSpace(name))
        .Distinct(StringComparer.Ordinal)
        .ToArray();
  }
}
