/*
 * Exports one inversion's models as a space-separated text table with a header row and one row per
 * layer of each model. Models are read in the repository's order. Each layer's top and bottom
 * elevations come from walking down from the model's surface elevation through its thicknesses.
 * Layer values are converted to the current display unit, which also names the last column. Errors
 * and cancellation return a failed result instead of throwing.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;
using TEMImage.Features.Export.Domain.Formatting;

namespace TEMImage.Features.Export.Domain.UseCases;

/// <summary>
/// Writes a whitespace-delimited DAT table with one row per model layer: position, the layer's
/// top and bottom elevation and its value in the display unit, as gridding programs read point
/// data. The half-space runs <see cref="HalfSpaceThickness"/> m below the last interface.
/// </summary>
public class DatExportUseCase(
    IModelRepository modelRepository,
    IModelDisplayUnit modelDisplayUnit,
    ILogger<DatExportUseCase> logger) : IModelExporter
{
    /// <summary>Thickness given to the half-space, which has no stored thickness.</summary>
    public const double HalfSpaceThickness = 20;

    public string FormatName => "DAT";
    public string FileExtension => ".dat";
    public string DescriptionKey => "Export_FormatDesc_Dat";
    public bool RequiresFolderSelection => false;

    public async Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default)
    {
        try
        {
            var models = await modelRepository.GetModelsOrderedAsync(inversionId, ct);
            // An inversion with no models gives a warning and creates no file.
            if (models.Count == 0)
                return Result<ICollection<string>>.Warning("No models found for inversion");

            var unit = modelDisplayUnit.DisplayUnit;
            // The caller's extension is replaced, so the returned path may differ from the one
            // passed in.
            path = Path.ChangeExtension(path, FileExtension);
            await using var writer = new StreamWriter(path);
            await writer.WriteLineAsync(
                $"Line Station UTMX UTMY Elevation Layer ElevationTop ElevationBottom DOI {(unit == ModelUnit.Conductivity ? "Conductivity" : "Resistivity")}");

            foreach (var model in models)
            {
                ct.ThrowIfCancellationRequested();
                // Elevations decrease downwards: with UTM_Z 100, thicknesses [5, 10] and three
                // values, the rows span 100 to 95, 95 to 85 and 85 to 65, and the last row uses
                // the half-space thickness.
                double top = model.UTM_Z;
                for (int layer = 0; layer < model.Resistivity.Length; layer++)
                {
                    // Layers past the stored thicknesses are the half-space, and negative stored
                    // thicknesses count as zero, so a bottom never lies above its top.
                    double thickness = layer < model.Thickness.Length ? Math.Max(0, model.Thickness[layer]) : HalfSpaceThickness;
                    await writer.WriteLineAsync(string.Join(" ",
                        ExportFormatter.Int(model.LineNumber), ExportFormatter.Int(model.StationNumber),
                        ExportFormatter.Double(model.UTM_X, "F2"), ExportFormatter.Double(model.UTM_Y, "F2"),
                        ExportFormatter.Double(model.UTM_Z, "F2"), ExportFormatter.Int(layer + 1),
                        ExportFormatter.Double(top, "F2"), ExportFormatter.Double(top - thickness, "F2"),
                        ExportFormatter.Double(model.UTM_Z - model.Doi, "F2"),
                        ExportFormatter.Double(ModelUnitConversion.ToDisplay(model.Resistivity[layer], unit), "E5")));
                    top -= thickness;
                }
            }

            logger.LogInformation("Exported {ModelCount} models of inversion {InversionId} to DAT at {Path}", models.Count, inversionId, path);
            return Result<ICollection<string>>.Success(new List<string> { path });
        }
        catch (Exception ex)
        {
            // Only a cancellation raised through this call's own token is logged as information;
            // any other exception is logged as an error, and both return the exception message as
            // the failure.
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
                logger.LogInformation("DAT export of inversion {InversionId} was cancelled", inversionId);
            else
                logger.LogError(ex, "Failed to export inversion {InversionId} to DAT", inversionId);
            return Result<ICollection<string>>.Failure(ex.Message);
        }
    }
}
