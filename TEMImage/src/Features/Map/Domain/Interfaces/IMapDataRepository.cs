using TEMImage.Features.Map.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Map.Domain.Interfaces;

/// <summary>
/// Repository interface for map-related data access operations.
/// </summary>
public interface IMapDataRepository
{
    /// <summary>
    /// Gets all station stack coordinates from the database.
    /// </summary>
    /// <returns>Collection of map coordinates.</returns>
    Task<IEnumerable<MapCoordinate>> GetStationStackCoordinatesAsync();
    
    /// <summary>
    /// Gets station stack coordinates for a specific project.
    /// </summary>
    /// <param name="projectId">The project ID.</param>
    /// <returns>Collection of map coordinates.</returns>
    Task<IEnumerable<MapCoordinate>> GetStationStackCoordinatesByProjectAsync(long projectId);
    
    /// <summary>
    /// Gets raw stack coordinates for a specific project.
    /// </summary>
    /// <param name="projectId">The project ID.</param>
    /// <returns>Collection of map coordinates.</returns>
    Task<IEnumerable<MapCoordinate>> GetRawStackCoordinatesByProjectAsync(long projectId);

    /// <summary>
    /// Gets all coordinates for a project filtered by source.
    /// Single batched query (replaces 3+N round-trips per header).
    /// </summary>
    Task<ProjectCoordinates> GetProjectCoordinatesAsync(long projectId, CoordinateSource source);

    /// <summary>
    /// Returns a cheap fingerprint (count + max DatabaseUid) for staleness detection.
    /// </summary>
    Task<CoordinateFingerprint> GetCoordinateFingerprintAsync(long projectId, CoordinateSource source);

    /// <summary>
    /// Drops all LRU and fingerprint caches. Used by "Force refresh from database" context menu action.
    /// </summary>
    void InvalidateAllCaches();

    /// <summary>
    /// Returns the EPSG of the project's header coordinate system, or null if unknown.
    /// </summary>
    Task<int?> GetProjectEpsgAsync(long projectId);

    /// <summary>
    /// Subscribes to database coordinate changes. Raises the callback on the
    /// observer thread with the affected source. The caller is responsible for
    /// hopping to the UI thread.
    /// </summary>
    IDisposable SubscribeToCoordinateChanges(Action<CoordinateSource> onChanged);

    /// <summary>
    /// Returns the DatabaseUid of every station whose profile coordinate falls in
    /// [<paramref name="from"/>, <paramref name="to"/>] for the given project and source.
    /// </summary>
    Task<HashSet<long>> GetStationIdsByProfileRangeAsync(
        long projectId, double from, double to, CoordinateSource source);

    /// <summary>
    /// Returns the DatabaseUid of every station on the given line for the given project and source.
    /// Mirrors <see cref="GetStationIdsByProfileRangeAsync"/>, but filters by line_uid instead of profile_coordinate.
    /// </summary>
    Task<HashSet<long>> GetCoordinateIdsByLineAsync(
        long projectId, long lineId, CoordinateSource source, CancellationToken cancellationToken = default);
}
