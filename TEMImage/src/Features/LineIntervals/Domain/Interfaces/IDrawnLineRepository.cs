using static TEMImage.Features.LineIntervals.Domain.Calculations.DrawnLineSelector;
using TEMImage.Features.LineIntervals.Domain.Entities;

namespace TEMImage.Features.LineIntervals.Domain.Interfaces;

public interface IDrawnLineRepository
{
    /// <summary>
    /// Creates a drawn line set from the ordered stations and saves it as a named config on the project.
    /// originalConfigName (when set and different from the final config name) is removed.
    /// </summary>
    Task<DrawnLineCreationResult> AddDrawnLineAsync(long projectId, string configName,
        IReadOnlyList<SelectedStation> orderedStations, string geometryJson,
        string? originalConfigName = null, CancellationToken ct = default);

    /// <summary>
    /// Builds a drawn line set from a traced polyline, structurally parallel to
    /// <see cref="AddDrawnLineAsync"/>: maps the polyline to the nearest existing stations within
    /// <paramref name="maxDistanceMeters"/>, saves the set and removes
    /// <paramref name="originalConfigName"/> (when set and distinct from the final name).
    /// </summary>
    Task<DrawnLineCreationResult> AddDrawnLineFromPolylineAsync(long projectId, string configName,
        IReadOnlyList<Vertex> polyline, double maxDistanceMeters,
        string? originalConfigName = null, CancellationToken ct = default);

    /// <summary>
    /// Post-import hook: creates or revises this project's drawn overlay line set.
    /// </summary>
    Task RebuildDrawnOverlayMembershipsAsync(long projectId, CancellationToken ct = default);
}
