/*
 * Carries a snapshot of the basemap options (name, opacity, default flag) with the default
 * provider's id, plus optional lists of added and removed provider names.
 */
using System.Collections.Generic;

namespace TEMImage.Shared.Events.Events.Map;

public sealed class BasemapProvidersChangedEvent(
    Guid defaultProviderId,
    IReadOnlyList<BasemapOptionSnapshot> options,
    bool addNewToProject = false,
    IReadOnlyList<string>? newProviderNames = null,
    IReadOnlyList<string>? removedProviderNames = null) : TEMImage.Shared.Events.Types.AppEventBase
{
    public Guid DefaultProviderId { get; } = defaultProviderId;
    public IReadOnlyList<BasemapOptionSnapshot> Options { get; } = options;
    /// <summary>
    /// False unless the publisher passes it.
    /// </summary>
    public bool AddNewToProject { get; } = addNewToProject;
    /// <summary>
    /// Null when the publisher passes no list, so subscribers must check for null before reading
    /// it; the same holds for RemovedProviderNames.
    /// </summary>
    public IReadOnlyList<string>? NewProviderNames { get; } = newProviderNames;
    public IReadOnlyList<string>? RemovedProviderNames { get; } = removedProviderNames;
}
