using TEMImage.Features.SingleSounding.Domain.Entities;

namespace TEMImage.Features.SingleSounding.Domain.Interfaces;

/// <summary>
/// Repository for Single Sounding tool: project info, inversion runs, stations, model loading.
/// </summary>
public interface ISingleSoundingRepository
{
    /// <summary>
    /// Gets project name for display. Uses Project Name if set, else <c>projects.name</c>.
    /// </summary>
    Task<string> GetProjectNameAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Gets distinct line numbers having valid inverted stations and 1d models (LEFT JOIN chain).
    /// </summary>
    Task<IReadOnlyList<int>> GetLineNumbersAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Gets inversion runs (<c>resolves</c>) for the project ordered by id ascending.
    /// </summary>
    Task<IReadOnlyList<InversionRunItem>> GetInversionRunsAsync(int projectId,
        CancellationToken ct = default);

    /// <summary>
    /// Distinct line numbers containing models for the given project and inversion run.
    /// </summary>
    Task<IReadOnlyList<int>> GetModelLinesForInversionAsync(int projectId, long inversionRunId,
        CancellationToken ct = default);

    /// <summary>
    /// Gets station numbers having 1d models for the inversion run and line (no validity filter).
    /// </summary>
    Task<IReadOnlyList<int>> GetModelStationNumbersAsync(long inversionRunId,
        int lineNumber, CancellationToken ct = default);

    /// <summary>
    /// Gets valid stations for a line.
    /// </summary>
    Task<IReadOnlyList<StationItem>> GetStationsAsync(int projectId, int lineNumber,
        CancellationToken ct = default);

    /// <summary>
    /// Gets stations inside a profile-distance section across all project lines.
    /// </summary>
    Task<IReadOnlyList<StationItem>> GetStationsInSectionAsync(
        int projectId, double fromProfile, double toProfile, CancellationToken ct = default);

    /// <summary>
    /// COUNT(DISTINCT file_id) from <c>station</c> (Usage.mAmIAnEMProject).
    /// </summary>
    Task<int> GetTowedFileCountAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Resolves <c>station.file_name</c> by station id (diagnostic logging only).
    /// </summary>
    Task<string> GetStationFileNameAsync(long stationId, CancellationToken ct = default);

    /// <summary>
    /// Station UTM, WGS84, elevation and project EPSG from <c>station</c> / <c>projects</c>.
    /// </summary>
    Task<StationGps> GetStationGpsAsync(long stationId, CancellationToken ct = default);

    /// <summary>
    /// Loads 1D model curve and fit points for an inversion run, line number, and station number.
    /// </summary>
    Task<Model1d> GetStationModelAsync(long inversionRunId,
        int lineNumber, int stationNumber, long? fileId = null, CancellationToken ct = default);

    /// <summary>
    /// Gets EPSG code from <c>projects.epsg</c>. Returns 28355 if null or missing.
    /// </summary>
    Task<int> GetProjectEpsgAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Resolves one inversion id per <c>(line_number, station_number)</c> from VALID station and
    /// <c>station_model_1d</c> chain (control inversion where WHERE applies), ordered by line then station.
    /// </summary>
    Task<IReadOnlyList<long>> GetInversionIdsForModelStationsAsync(int projectId,
        IReadOnlyCollection<(int LineNumber, int StationNumber)> stations, CancellationToken ct = default);

    /// <summary>
    /// Updates station position in the stations database.
    /// </summary>
    Task UpdateStationPositionAsync(int projectId, int lineNumber, int stationNumber,
        double latitude, double longitude, double utmX, double utmY, double elevation,
        long? fileId = null, CancellationToken ct = default);
}
