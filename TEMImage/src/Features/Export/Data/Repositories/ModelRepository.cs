/*
 * Loads the station models of one inversion from the database and maps each row to an export
 * model. It sorts them by line and then by distance along the profile. Where stored depths are
 * null, it derives them from the layer thicknesses.
 */
using System.Diagnostics.CodeAnalysis;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.LINQ;

namespace TEMImage.Features.Export.Data.Repositories;

public class ModelRepository : IModelRepository
{
    private readonly IDatabaseService _databaseService;

    public ModelRepository(IDatabaseService databaseService)
    {
        _databaseService = databaseService;
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    public async Task<IList<ExportModel>> GetModelsOrderedAsync(long inversionId, CancellationToken ct = default)
    {
        var models = await _databaseService
            .Query<TEMImage.Shared.Database.Tables.StationModelTable>()
            .Where(m => m.InversionId == inversionId)
            .Select(m => new ExportModel
            {
                Resistivity = m.Resistivities.ToArray(),
                Thickness = m.Thicknesses.ToArray(),
                Depths = m.Depths,
                Datafit = m.DataFit,
                Doi = m.DOI,
                UTM_X = m.UtmX,
                UTM_Y = m.UtmY,
                UTM_Z = m.Elevation,
                StationNumber = m.StationNumber,
                LineNumber = m.LineNumber,
                ProfileLocalDistance = m.LineProfileCoordinate
            })
            .ToListAsync(ct);

        // Sorted in memory after the query; OrderBy is stable, so ties keep the database order.
        models = models.OrderBy(m => m.LineNumber).ThenBy(m => m.ProfileLocalDistance).ToList();

        foreach (var model in models)
        {
            // Only null depths are computed; a stored list, even an empty one, is kept as is.
            model.Depths ??= CalculateInterfaceDepths(model.Resistivity.Length, model.Thickness);
        }

        return models;
    }

    /// <summary>
    /// Returns the depth to the bottom of each layer except the last. For example, 3 resistivities
    /// and thicknesses [10, 20] give [10, 30].
    /// </summary>
    private static List<double> CalculateInterfaceDepths(int resistivityLayers, double[] thickness)
    {
        var depths = new List<double>();
        if (resistivityLayers <= 1 || thickness.Length == 0)
        {
            return depths;
        }

        var cumulativeDepth = 0d;
        // Thicknesses beyond the interface count are ignored, and missing ones shorten the result.
        var usableInterfaceCount = Math.Min(thickness.Length, Math.Max(0, resistivityLayers - 1));
        for (var i = 0; i < usableInterfaceCount; i++)
        {
            var layerThickness = thickness[i];
            // A NaN, infinite or non-positive thickness adds nothing but still emits a depth, so
            // entries stay aligned with interfaces: [10, NaN, 5] with 4 layers gives [10, 10, 15].
            if (!double.IsNaN(layerThickness) && !double.IsInfinity(layerThickness) && layerThickness > 0)
            {
                cumulativeDepth += layerThickness;
            }

            depths.Add(cumulativeDepth);
        }

        return depths;
    }
}
