namespace TEMImage.Shared.Contracts.ModelPlot;

/// <summary>
/// Cross-plugin lookup for the station-index dimension table.
/// Returns mappings in StationIndex order (the same order used by the
/// "Stats by StationIndex" reports and the de-rug-notched model plot).
/// </summary>
public interface IStationIndexLookupContract
{
    /// <summary>
    /// Returns all StationIndex mappings for a project, sorted by StationIndex.
    /// </summary>
    Task<IReadOnlyList<StationIndexMappingDto>> GetStationIndexMapAsync(int projectUid, CancellationToken ct = default);
}
