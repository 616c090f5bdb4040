using TEMImage.Features.BooleanFiltering.Domain.Interfaces;

namespace TEMImage.Shared.Contracts.BooleanFiltering;

/// <summary>
/// Cross-feature interface that allows other features (e.g. DataImport) to trigger
/// all boolean filtering types without depending on the concrete filtering use cases.
/// </summary>
public interface IBooleanFilteringContract
{
    /// <summary>
    /// Executes station-level boolean filtering (data_stacked_total). Loads stations from the
    /// DB by project and runs boolean filtering types 2, 4 and 7.
    /// Uses the project's saved filter settings. Source identifies the initiating feature.
    /// </summary>
    /// <param name="projectId">The project whose stations are filtered.</param>
    /// <param name="source">Identifies the initiating feature, used as the filter owner.</param>
    /// <param name="ct">Cancellation token.</param>
    Task FilterStationAsync(long projectId, string? source = null, CancellationToken ct = default);

    /// <summary>
    /// Executes station-level boolean filtering with explicit filter settings.
    /// Uses the supplied filter settings instead of the project's saved settings.
    /// </summary>
    /// <param name="projectId">The project whose stations are filtered.</param>
    /// <param name="filterSettings">Filter settings to use for this run.</param>
    /// <param name="source">Identifies the initiating feature, used as the filter owner.</param>
    /// <param name="ct">Cancellation token.</param>
    Task FilterStationAsync(long projectId, IFilterSettings filterSettings, string? source = null,
        CancellationToken ct = default);

    /// <summary>
    /// Executes raw-data-level boolean filtering (data.data). Loads raw data points for a
    /// file from the DB by fileId and runs boolean filtering types 1, 4 and 6.
    /// Uses the project's saved filter settings. Source identifies the initiating feature.
    /// </summary>
    /// <param name="fileId">The file whose raw data points are filtered.</param>
    /// <param name="source">Identifies the initiating feature, used as the filter owner.</param>
    /// <param name="ct">Cancellation token.</param>
    Task FilterRawAsync(long fileId, string? source = null, CancellationToken ct = default);

    /// <summary>
    /// Executes raw-data-level boolean filtering with explicit filter settings.
    /// Uses the supplied filter settings instead of the project's saved settings.
    /// </summary>
    /// <param name="fileId">The file whose raw data points are filtered.</param>
    /// <param name="filterSettings">Filter settings to use for this run.</param>
    /// <param name="source">Identifies the initiating feature, used as the filter owner.</param>
    /// <param name="ct">Cancellation token.</param>
    Task FilterRawAsync(long fileId, IFilterSettings filterSettings, string? source = null,
        CancellationToken ct = default);

    /// <summary>
    /// Executes raw-data-level boolean filtering on an in-memory collection of GEX data points.
    /// Does not read from or write to the database. Callers are responsible for persisting
    /// the IS_* flags set on the points.
    /// </summary>
    Task FilterDataAsync(ICollection<FilterPointDto> dataPoints, ICollection<double> targetCurrents,
        CancellationToken ct = default);

    /// <summary>
    /// Disables gates at specified positions. Sets IS_GEOMETRY = 0 in data_stacked_total for each gate.
    /// </summary>
    Task DisableGatesAsync(long projectId, ICollection<FilterGatesDto> data, CancellationToken ct = default);

    /// <summary>
    /// Enables gates at specified positions. Sets IS_GEOMETRY = 1 in data_stacked_total for each gate.
    /// </summary>
    Task EnableGatesAsync(long projectId, ICollection<FilterGatesDto> data, CancellationToken ct = default);
}
