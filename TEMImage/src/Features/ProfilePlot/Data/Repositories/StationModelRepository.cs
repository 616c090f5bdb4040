/*
 * Reads station model rows for one inversion run and reduces each row to the fields a profile's
 * log column uses. Two other lookups find the project of an inversion run and the EPSG code of a
 * project. When the database is not connected, each method returns an empty list or null without
 * querying. Lookup results that are not positive are returned as null, so a missing row and an
 * unset value look the same to callers.
 */
using TEMImage.Features.ProfilePlot.Domain.Entities;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Tables;

namespace TEMImage.Features.ProfilePlot.Data.Repositories;

/// <summary>
/// Read-only repository for the selected inversion's StationModel rows. It
/// returns one StationModelData per station with just the fields the
/// profile's 1D log column needs.
/// </summary>
public sealed class StationModelRepository : IStationModelRepository
{
    private readonly IDatabaseService _db;

    public StationModelRepository(IDatabaseService db)
    {
        _db = db;
    }

    public async Task<IReadOnlyList<StationModelData>> GetByInversionRunIdAsync(
        long inversionRunId,
        CancellationToken ct = default)
    {
        if (!_db.IsConnected) return [];

        // ConfigureAwait(false) means the projection below may run off the caller's
        // synchronization context.
        var rows = await _db.Query<StationModelTable>()
            .Where(m => m.InversionId == inversionRunId)
            .ToListAsync(ct)
            .ConfigureAwait(false);

        return rows
            .Select(m => new StationModelData(
                UtmX: m.UtmX,
                UtmY: m.UtmY,
                Elevation: ResolveElevation(m),
                UtmZ: m.UtmZ,
                DataFit: m.DataFit,
                Doi: m.DOI,
                Resistivities: m.Resistivities,
                Thicknesses: m.Thicknesses))
            .ToList();
    }

    public async Task<int?> GetProjectEpsgAsync(long projectId, CancellationToken ct = default)
    {
        if (!_db.IsConnected) return null;

        var epsg = await _db.Query<ProjectsTable>()
            .Where(p => p.ProjectId == projectId)
            .Select(p => p.EPSG)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        // A stored EPSG of 0 comes back as null, not 0.
        return epsg > 0 ? epsg : null;
    }

    public async Task<long?> GetProjectIdByInversionRunIdAsync(
        long inversionRunId,
        CancellationToken ct = default)
    {
        if (!_db.IsConnected) return null;

        var projectId = await _db.Query<InversionRunTable>()
            .Where(r => r.InversionRunId == inversionRunId)
            .Select(r => r.ProjectId)
            .FirstOrDefaultAsync(ct)
            .ConfigureAwait(false);

        return projectId > 0 ? projectId : null;
    }

    /// <summary>
    /// Uses DigitalElevation when it is present and finite, otherwise UtmZ. For example, a NaN
    /// digital value falls back to UtmZ. UtmZ is also returned separately, so callers can still see
    /// the raw value.
    /// </summary>
    private static double ResolveElevation(StationModelTable model)
    {
        if (model.DigitalElevation is { } digital
            && double.IsFinite(digital))
        {
            return digital;
        }

        return model.UtmZ;
    }
}
