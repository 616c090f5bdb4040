using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IFileAndRawDataRepository
{
    /// <summary>
    /// Import writes are grouped in this transaction.
    /// </summary>
    Task<ITransaction> BeginTransactionAsync(CancellationToken ct = default);
    Task<long> CreateProject(string projectName, CancellationToken ct = default);
    /// <summary>
    /// The hash check is scoped to the project, so the same file may be imported into another
    /// project.
    /// </summary>
    Task<bool> FileHashExists(string hash, long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Returns every station number recorded for the given line across all of the project's files,
    ///     one entry per (file, station) row. A station number is unique only within its STB file, so
    ///     the caller merges these into a set of distinct numbers.
    /// </summary>
    Task<IReadOnlyList<int>> GetStationNumbersOnLineAsync(long projectId, int lineNumber,
        CancellationToken ct = default);

    /// <summary>
    ///     Returns every (line, station) pair the project has data for. A station number is unique
    ///     only within its STB file, so the caller merges these into a set of distinct
    ///     line/station combinations.
    /// </summary>
    Task<IReadOnlyList<StationIdentity>> GetStationIdentitiesAsync(long projectId, CancellationToken ct = default);

    Task<long> InsertStbAsync(StbFile file, CancellationToken ct = default);
    /// <summary>
    /// Takes a file id, not a project id. It sets the EPSG of that file's project.
    /// </summary>
    Task UpdateProjectWithEPSGAsync(long fileId, int epsg, CancellationToken ct = default);
    Task<int?> GetProjectEPSGAsync(long projectId, CancellationToken ct = default);

    // --- Protocol support ---
    Task<bool> ProtocolExists(long projectId, CancellationToken ct = default);
    /// <summary>
    /// Tells whether the stored protocol hash equals the given one, so an unchanged protocol is not
    /// read again.
    /// </summary>
    Task<bool> ProtocolHashMatches(string hash, long projectId, CancellationToken ct = default);
    Task InsertProtocol(ProtocolFile protocol, double barWidth, CancellationToken ct = default);
    /// <summary>
    /// Target currents read from the protocol and used in import filtering.
    /// </summary>
    Task<List<double>> GetTargetCurrents(long projectId, CancellationToken ct = default);

    // --- Raw data coordinates ---
    Task<List<RawDataCoordinates>> GetRawDataCoordinates(long projectId, CancellationToken ct = default);
    Task SetRawDataCoordinates(List<RawDataCoordinates> coordinates, CancellationToken ct = default);

    // --- Station number resumption (continue existing chain) ---
    Task<ProfileCoordinateSeeds> GetProfileCoordinateSeedsAsync(
        long projectId,
        bool resumeGlobalChainAtHighestCoordinate,
        CancellationToken ct = default);

    Task<IReadOnlyList<ImportedTimeRange>> GetImportedTimeRangesAsync(long projectId, CancellationToken ct = default);
    /// <summary>
    /// Removes lines that hold no data and returns how many were removed.
    /// </summary>
    Task<int> DeleteLinesWithoutDataAsync(long projectId, CancellationToken ct = default);

    Task InsertRawData(ICollection<RawData> data, CancellationToken ct = default);

    Task<string?> GetProtocolHash(long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Inserts survey lines for the project.
    /// </summary>
    Task InsertLines(IReadOnlyList<Line> lines, long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Rebuilds imported LineFiles without erasing manual memberships.
    /// </summary>
    Task RebuildImportedLineMembershipsAsync(long projectId, CancellationToken ct = default);

    Task<long> InsertLineAsync(Line line, long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Updates an existing ProfileLine row in place.
    /// </summary>
    Task UpdateLineAsync(Line line, long projectId, CancellationToken ct = default);

    Task<List<Line>> GetLines(long projectId, CancellationToken ct = default);
    /// <summary>
    /// Null means the project has no active line configuration.
    /// </summary>
    Task<LineConfigKind?> GetActiveLineConfigKindAsync(long projectId, CancellationToken ct = default);

    /// <summary>
    ///     Persists the project's processing settings as JSON.
    /// </summary>
    Task SetProcessingSettingsJson(long projectId, string json, CancellationToken ct = default);
}
