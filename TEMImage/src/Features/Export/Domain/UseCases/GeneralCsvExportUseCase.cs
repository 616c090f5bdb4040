/*
 * Exports one inversion's models as a CSV table with a header row and one row per model, so every
 * row must have the same number of cells. The model with the most layers sets the column count,
 * and shallower models are filled with empty cells through Padded. Layer values are converted to
 * the display unit, which also picks the Res or Cond column prefix. Depth tops are summed from the
 * thicknesses. The extension is forced to .csv, and failures or cancellation come back as a failed
 * result.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Formatting;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.UseCases;

/// <summary>
/// Writes one comma-separated row per model: position, DOI, data residual, then its layer values
/// in the display unit, thicknesses and depth tops, padded to the deepest model.
/// </summary>
public class GeneralCsvExportUseCase(
    IModelRepository modelRepository,
    IModelDisplayUnit modelDisplayUnit,
    ILogger<GeneralCsvExportUseCase> logger) : IModelExporter
{
    public string FormatName => "CSV";
    public string FileExtension => ".csv";
    public string DescriptionKey => "Export_FormatDesc_GeneralCsv";
    public bool RequiresFolderSelection => false;

    public async Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default)
    {
        try
        {
            var models = await modelRepository.GetModelsOrderedAsync(inversionId, ct);
            if (models.Count == 0)
                return Result<ICollection<string>>.Warning("No models found for inversion");

            var unit = modelDisplayUnit.DisplayUnit;
            string valueName = unit == ModelUnit.Conductivity ? "Cond" : "Res";
            // Max needs at least one model, which the empty check above ensures.
            int maxLayers = models.Max(m => m.Resistivity.Length);

            path = Path.ChangeExtension(path, FileExtension);
            await using var writer = new StreamWriter(path);
            var header = new List<string> { "Line", "Station", "UTMX", "UTMY", "Elevation", "DOI", "DataResidual", "NumLayers" };
            // Three numbered column groups follow the fixed columns: with maxLayers 3 they are
            // Res_001 to Res_003 (or Cond_), Thick_001 to Thick_002, and DepthTop_001 to
            // DepthTop_003, one thickness fewer because the half-space has none.
            header.AddRange(Enumerable.Range(1, maxLayers).Select(i => $"{valueName}_{i:000}"));
            header.AddRange(Enumerable.Range(1, Math.Max(0, maxLayers - 1)).Select(i => $"Thick_{i:000}"));
            header.AddRange(Enumerable.Range(1, maxLayers).Select(i => $"DepthTop_{i:000}"));
            await writer.WriteLineAsync(string.Join(",", header));

            foreach (var model in models)
            {
                ct.ThrowIfCancellationRequested();
                var row = new List<string>
                {
                    ExportFormatter.Int(model.LineNumber), ExportFormatter.Int(model.StationNumber),
                    ExportFormatter.Double(model.UTM_X, "F2"), ExportFormatter.Double(model.UTM_Y, "F2"),
                    ExportFormatter.Double(model.UTM_Z, "F2"), ExportFormatter.Double(model.Doi, "F2"),
                    ExportFormatter.Double(model.Datafit, "F3"), ExportFormatter.Int(model.Resistivity.Length),
                };
                row.AddRange(Padded(model.Resistivity.Select(r => ModelUnitConversion.ToDisplay(r, unit)), maxLayers, "E5"));
                // Thicknesses are written as stored, and extra ones beyond maxLayers - 1 are
                // dropped; the depth tops below count negative thicknesses as zero.
                row.AddRange(Padded(model.Thickness, maxLayers - 1, "F3"));
                // Depth tops start at 0 at the surface: thicknesses [5, 10] with three layers give
                // tops 0, 5 and 15, and a missing thickness leaves the running depth unchanged.
                double top = 0;
                var tops = new List<double>();
                for (int i = 0; i < model.Resistivity.Length; i++)
                {
                    tops.Add(top);
                    if (i < model.Thickness.Length)
                        top += Math.Max(0, model.Thickness[i]);
                }
                row.AddRange(Padded(tops, maxLayers, "F3"));
                await writer.WriteLineAsync(string.Join(",", row));
            }

            logger.LogInformation("Exported {ModelCount} models of inversion {InversionId} to CSV at {Path}", models.Count, inversionId, path);
            return Result<ICollection<string>>.Success(new List<string> { path });
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
                logger.LogInformation("CSV export of inversion {InversionId} was cancelled", inversionId);
            else
                logger.LogError(ex, "Failed to export inversion {InversionId} to CSV", inversionId);
            // The message of any exception, a cancellation included, becomes the failure text.
            return Result<ICollection<string>>.Failure(ex.Message);
        }
    }

    /// <summary>The values formatted, followed by empty cells up to <paramref name="count"/>.</summary>
    private static IEnumerable<string> Padded(IEnumerable<double> values, int count, string format)
    {
        // Values beyond count are dropped, and a negative count is treated as zero; two values
        // with count 4 give two formatted cells and two empty ones.
        var cells = values.Take(Math.Max(0, count)).Select(v => ExportFormatter.Double(v, format)).ToList();
        return cells.Concat(Enumerable.Repeat(string.Empty, Math.Max(0, count) - cells.Count));
    }
}
