/*
 * Reads line and station-stack data for one project to support the data plot, and passes section
 * queries through to the section service. Lines are found by project plus either line id or line
 * number. Profile-coordinate queries return the smallest GlobalProfileCoordinate among the station
 * stacks that belong to a line. When the line has a config line, those stacks are found through
 * its member station ids; otherwise they are matched directly by line id or number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Data.Repositories;

internal sealed class LineRepository : ILineRepository
{
    private readonly IDatabaseService _db;
    private readonly ISectionService _sectionService;
    private readonly ILogger<LineRepository>? _logger;

    public LineRepository(
        IDatabaseService db,
        ISectionService sectionService,
        ILogger<LineRepository>? logger)
    {
        _db = db ?? throw new ArgumentNullException(nameof(db));
        _sectionService = sectionService ?? throw new ArgumentNullException(nameof(sectionService));
        _logger = logger;
    }

    /// <summary>
    /// Returns null both when no line matches and when the stored long id cannot be narrowed to an
    /// int.
    /// </summary>
    public async Task<int?> GetLineUidByNumberAsync(int projectId, int lineNumber, CancellationToken ct = default)
    {
        var line = await _db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId && l.LineNumber == lineNumber)
            .FirstOrDefaultAsync(ct);
        if (line == null)
        {
            return null;
        }

        try
        {
            // The checked cast throws OverflowException instead of wrapping silently, e.g. a
            // LineId of 3,000,000,000 exceeds int.MaxValue and lands in the catch.
            return checked((int)line.LineId);
        }
        catch (OverflowException)
        {
            _logger?.LogWarning(
                "Line id {LineId} of line {LineNumber} in project {ProjectId} does not fit an int; treating the line as missing",
                line.LineId, lineNumber, projectId);
            return null;
        }
    }

    public async Task<IReadOnlyList<int>> GetLineNumbersForProjectAsync(int projectId)
    {
        var lines = await _db.Query<LineTable>()
            .Where(l => l.ProjectId == projectId)
            .OrderBy(l => l.LineNumber)
            .ToListAsync();
        // Keeps the LineNumber order from the query and does not remove duplicate numbers.
        return lines.Select(l => l.LineNumber).ToList();
    }

    /// <summary>
    /// Pure pass-through; the mode and distance defaults are forwarded unchanged to the section
    /// service.
    /// </summary>
    public Task<IReadOnlyList<PlotSection>> GetSectionsForProjectAsync(
        int projectId,
        SectionNavigationMode mode = SectionNavigationMode.Line,
        double? distanceMeters = null)
    {
        return _sectionService.GetProjectSectionsAsync(projectId, mode, distanceMeters);
    }

    public Task<bool> ProjectHasLinesAsync(int projectId)
    {
        return _sectionService.ProjectHasLinesAsync(projectId);
    }

    public async Task<double?> GetLineMinProfileCoordinateAsync(
        int projectId,
        long? lineId,
        int lineNumber,
        CancellationToken ct = default)
    {
        LineTable? line;
        // A supplied lineId takes precedence over lineNumber, both for finding the line and in the
        // fallback below.
        if (lineId.HasValue)
        {
            long resolvedLineId = lineId.Value;
            line = await _db.Query<LineTable>()
                .Where(l => l.ProjectId == projectId && l.LineId == resolvedLineId)
                .FirstOrDefaultAsync(ct);
        }
        else
        {
            line = await _db.Query<LineTable>()
                .Where(l => l.ProjectId == projectId && l.LineNumber == lineNumber)
                .FirstOrDefaultAsync(ct);
        }

        // Covers both a missing line row and a line with no config line; the minimum is then taken
        // straight over station stacks matched by line id or number.
        if (line?.ConfigLineId == null)
        {
            if (lineId.HasValue)
            {
                long lid = lineId.Value;
                return await _db.Query<StationStackTable>()
                    .Where(s => s.ProjectId == projectId && s.LineId == lid)
                    .MinAsync(s => (double?)s.GlobalProfileCoordinate, ct);
            }

            return await _db.Query<StationStackTable>()
                .Where(s => s.ProjectId == projectId && s.LineNumber == lineNumber)
                .MinAsync(s => (double?)s.GlobalProfileCoordinate, ct);
        }

        // From here the line's stations come from its config-line membership rather than from the
        // stacks' own line fields.
        long configLineId = line.ConfigLineId.Value;

        var memberIds = await _db.Query<LineStationTable>()
            .Where(m => m.ProjectId == projectId && m.ConfigLineId == configLineId)
            .Select(m => m.StationId)
            .ToListAsync(ct);
        // With no member stations there is nothing to take a minimum over, so the stack query is
        // skipped.
        if (memberIds.Count == 0)
        {
            return null;
        }

        var coords = await _db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId && memberIds.Contains(s.StationId))
            .Select(s => s.GlobalProfileCoordinate)
            .ToListAsync(ct);
        // The minimum is computed in memory, and an empty coordinate list returns null.
        return coords.Count == 0 ? null : coords.Min();
    }

    public async Task<int?> GetLowestLineNumberInProfileRangeAsync(
        int projectId,
        double from,
        double to,
        CancellationToken ct = default)
    {
        // The profile range is half-open: with from 0 and to 100, a stack at 0 counts and one at
        // 100 does not.
        return await _db.Query<StationStackTable>()
            .Where(s => s.ProjectId == projectId && s.GlobalProfileCoordinate >= from && s.GlobalProfileCoordinate < to)
            .MinAsync(s => (int?)s.LineNumber, ct);
    }
}
