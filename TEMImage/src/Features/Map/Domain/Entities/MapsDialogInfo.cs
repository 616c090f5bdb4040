using System.Collections.Generic;

namespace TEMImage.Features.Map.Domain.Entities;

/// <summary>
/// Startup info passed when opening the Maps dialog, so the dialog can prefill
/// the form and show a small summary of the project the user is working on.
/// </summary>
public class MapsDialogInfo
{
    /// <summary>
    /// Each prefill value is optional; null leaves the matching dialog field unfilled.
    /// </summary>
    public string? PrefillName { get; init; }
    public string? PrefillUrlTemplate { get; init; }
    public bool IsDatabaseOpen { get; init; }
    /// <summary>
    /// Null is a separate state from an empty collection, and the dialog can tell the two apart.
    /// </summary>
    public IReadOnlyCollection<string>? CurrentProjectProviderNames { get; init; }
}
