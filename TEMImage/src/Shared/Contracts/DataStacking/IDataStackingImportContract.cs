namespace TEMImage.Shared.Contracts.DataStacking;

/// <summary>
/// Cross-feature interface that allows other features (e.g. DataImport) to trigger
/// post boolean filtering station stacking without depending on the concrete implementation.
/// </summary>
public interface IDataStackingImportContract
{
    /// <summary>
    /// Executes station stacking using the fileId: fetches the project ID internally and
    /// retrieves exclusion settings from the project's saved configuration.
    /// </summary>
    Task StackFilteredRawData(long fileId, string? source = null, CancellationToken ct = default);

    /// <summary>
    /// Executes station stacking using the fileId with explicit filtering settings.
    /// Fetches the project ID internally from the file ID.
    /// </summary>
    Task StackFilteredRawData(long fileId, double? soundingDistance = null, int? minRawPerStation = null,
        double? minimumRelativeError = null, string? source = null, CancellationToken ct = default,
        bool preserveManualStationFilters = true);

    /// <summary>
    /// Re-stacks only the specified stations by walking one row per station to recover its source
    /// file and original bounds, then re-stacking from the already-filtered data.raw. Used by soundings
    /// to persist std modifications without re-filtering unrelated stations.
    /// </summary>
    Task StackStationsAsync(IReadOnlyCollection<long> stationIds, string? source = null, CancellationToken ct = default);

    /// <summary>
    /// Executes station stacking with an explicit minimum distance threshold.
    /// </summary>
    Task StackFilteredRawDataWithSettingsAsync(long fileId, double minimumDistanceThreshold, int minRawPerStation,
        double? minimumRelativeError, string? source = null, CancellationToken ct = default);

    /// <summary>
    /// Writes station coordinates to data_stacked_total without re-running boolean filtering.
    /// Useful when earlier import stages already initialized end flags and only gate_minimum_size
    /// needs to be updated after max_decay_time changes.
    /// </summary>
    Task SetFileStationCoordinatesAsync(
        IReadOnlyList<FileStationCoordinate> coordinates,
        string? source = null,
        CancellationToken ct = default);
}
