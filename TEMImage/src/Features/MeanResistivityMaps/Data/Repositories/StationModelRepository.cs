/*
 * Loads the stored station models of one inversion run and turns each row into a StationModelData,
 * filling in defaults where values are missing.
 */
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;

namespace TEMImage.Features.MeanResistivityMaps.Data.Repositories;

/// <summary>
/// Loads station model data for resistivity map computation from the database.
/// </summary>
public sealed class StationModelRepository : IStationModelRepository
{
    private readonly IDatabaseService _db;

    public StationModelRepository(IDatabaseService db)
    {
        _db = db;
    }

    public bool IsAvailable => _db.IsConnected;

    public async Task<IReadOnlyList<StationModelData>> GetByInversionRunAsync(
        long inversionRunId, CancellationToken ct = default)
    {
        // Projects only the columns the result needs, and ConfigureAwait(false) lets the
        // continuation run off the caller's synchronization context.
        var rows = await _db.Query<StationModelTable>()
            .Where(m => m.InversionId == inversionRunId)
            .Select(m => new
            {
                m.ModelId,
                m.UtmX,
                m.UtmY,
                m.UtmZ,
                m.DigitalElevation,
                m.Resistivities,
                m.Thicknesses,
                m.DOI
            })
            .ToListAsync(ct)
            .ConfigureAwait(false);

        var result = new List<StationModelData>(rows.Count);
        foreach (var row in rows)
        {
            // Elevation uses DigitalElevation first and falls back to UtmZ. Null resistivity or
            // thickness lists become empty arrays. A DOI of zero or below becomes null, so 0
            // yields null while 150 stays 150.
            result.Add(new StationModelData(
                row.ModelId,
                row.UtmX,
                row.UtmY,
                row.DigitalElevation ?? row.UtmZ,
                row.Resistivities?.ToArray() ?? Array.Empty<double>(),
                row.Thicknesses?.ToArray() ?? Array.Empty<double>(),
                row.DOI > 0 ? row.DOI : null));
        }

        return result;
    }
}
