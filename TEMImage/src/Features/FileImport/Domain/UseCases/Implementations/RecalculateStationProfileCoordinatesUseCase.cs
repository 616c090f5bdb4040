/*
 * For one project, averages each file's raw-data UTM positions into a single station point and
 * orders the stations by line number, then station number. It then walks them, summing distances
 * between consecutive stations into a global profile coordinate. A per-line profile coordinate
 * restarts at 0 for each line. Both values are set on every raw record in memory. The records are
 * written back in one call, and one coordinate per file goes to the station coordinate writer. It
 * returns without writing anything when there are no identities, no records, or no identity whose
 * file has records.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.Calculations;
using FileStationCoordinate = TEMImage.Shared.Contracts.DataStacking.FileStationCoordinate;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

public class RecalculateStationProfileCoordinatesUseCase(
    IFileAndRawDataRepository repository,
    IStationCoordinateWriter stationCoordinates,
    ILogger<RecalculateStationProfileCoordinatesUseCase> logger)
    : IRecalculateStationProfileCoordinatesUseCase
{
    private readonly IFileAndRawDataRepository _repository = repository;
    private readonly IStationCoordinateWriter _stationCoordinates = stationCoordinates;
    private readonly ILogger<RecalculateStationProfileCoordinatesUseCase> _logger = logger;

    /// <summary>
    /// Repository and writer exceptions are not caught here and reach the caller.
    /// </summary>
    public async Task RecalculateAsync(long projectId, CancellationToken ct = default)
    {
        var stationIdentities = await _repository.GetStationIdentitiesAsync(projectId, ct);
        if (stationIdentities.Count == 0)
            return;

        var records = await _repository.GetRawDataCoordinates(projectId, ct);
        if (records.Count == 0)
            return;

        // Records with FileId 0 or below are dropped, and each station's mean position uses only
        // its own file's records.
        var recordsByFile = records
            .Where(record => record.FileId > 0)
            .GroupBy(record => record.FileId)
            .ToDictionary(group => group.Key, group => group.ToList());

        // Order by (LineNumber, StationNumber) rather than by FileId.
        List<(long FileId, int LineNumber, List<RawDataCoordinates> Records, double UtmX, double UtmY)> stations =
            [.. stationIdentities
                .Where(identity => recordsByFile.ContainsKey(identity.FileId))
                .OrderBy(identity => identity.LineNumber)
                .ThenBy(identity => identity.StationNumber)
                .Select(identity =>
                {
                    // The lookup can't miss because of the ContainsKey filter above. For example,
                    // records at (100,200) and (102,204) give the station point (101,202).
                    var fileRecords = recordsByFile[identity.FileId];
                    return (
                        identity.FileId,
                        identity.LineNumber,
                        fileRecords,
                        UtmX: fileRecords.Average(record => record.UtmX),
                        UtmY: fileRecords.Average(record => record.UtmY)
                    );
                })];

        if (stations.Count == 0)
            return;

        // The first station gets 0, and the running total is never reset between lines.
        var globalProfile = 0d;
        var lineProfilesByLineNumber = new Dictionary<int, double>();
        var lastLineCoordinatesByLineNumber = new Dictionary<int, (double UtmX, double UtmY)>();
        (double UtmX, double UtmY)? lastCoordinates = null;
        var fileCoordinates = new List<FileStationCoordinate>(stations.Count);
        // Collect all coordinates first, then write at once.
        
        var coordinatesToWrite = new List<RawDataCoordinates>(records.Count);

        foreach (var station in stations)
        {
            // If the distances between consecutive stations are 5 and 6, the global coordinates
            // become 0, 5 and 11.
            if (lastCoordinates.HasValue)
            {
                var (lastUtmX, lastUtmY) = lastCoordinates.Value;
                globalProfile += UtmCalculations.Distance(lastUtmX, lastUtmY, station.UtmX, station.UtmY);
            }

            double? lineProfile = null;
            // Only the first record's LineId decides this. A station with a null LineId keeps a
            // null line coordinate and does not advance its line's last point.
            if (station.Records[0].LineId != null)
            {
                // Stations are sorted by line number, so the stored point is the previous station
                // on the same line.
                if (lastLineCoordinatesByLineNumber.TryGetValue(station.LineNumber, out var lastLineCoordinates))
                {
                    // Endpoint of the previous station
                    lineProfilesByLineNumber[station.LineNumber] +=
                        UtmCalculations.Distance(lastLineCoordinates.UtmX, lastLineCoordinates.UtmY, station.UtmX,
                            station.UtmY);
                }
                else
                {
                    // Startpoint of the line
                    lineProfilesByLineNumber[station.LineNumber] = 0;
                }

                // This is read after the update, so it already includes the distance to this
                // station.
                lineProfile = lineProfilesByLineNumber[station.LineNumber];
                lastLineCoordinatesByLineNumber[station.LineNumber] = (station.UtmX, station.UtmY);
            }

            // The records are changed in place; they are the same objects that are collected for
            // the bulk write below.
            foreach (var record in station.Records)
            {
                record.LineProfileCoordinate = lineProfile;
                record.GlobalProfileCoordinate = globalProfile;
                coordinatesToWrite.Add(record);
            }

            // One entry is added per station (that is, per file), carrying the same two values as
            // its records.
            fileCoordinates.Add(new FileStationCoordinate(station.FileId, lineProfile, globalProfile));
            // This is updated even for stations with a null LineId, so the global distance runs
            // through every station.
            lastCoordinates = (station.UtmX, station.UtmY);
        }

        // The raw-data write completes before the file coordinates are written.
        await _repository.SetRawDataCoordinates(coordinatesToWrite, ct);
        await _stationCoordinates.SetFileStationCoordinatesAsync(fileCoordinates, ct);
        _logger.LogDebug(
            "Recalculated profile coordinates of {StationCount} stations in project {ProjectId}, ordered by station number",
            stations.Count, projectId);
    }
}
