/*
 * Exports an inversion's layered models as three Leapfrog-style CSV files next to the chosen path:
 * layer intervals above the depth of investigation, intervals below it, and a collar table.
 * ExportModelAsync derives the three file names from the path's base name. It writes both interval
 * files in one pass, then the collar file, and returns all three paths. Both writers number holes
 * ID1, ID2 and so on by position in the model list, so interval rows and collar rows for the same
 * model share an id. Any exception, including cancellation, is caught and returned as a failure
 * result.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Formatting;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.UseCases;

public class LeapfrogCsvExportUseCase : IModelExporter
{
    private readonly IModelRepository _modelRepository;
    private readonly ILogger<LeapfrogCsvExportUseCase> _logger;

    public string FormatName => "CSV (Leapfrog)";
    public string FileExtension => ".csv";
    public string DescriptionKey => "Export_FormatDesc_LeapfrogCsv";
    public bool RequiresFolderSelection => false;

    public LeapfrogCsvExportUseCase(IModelRepository modelRepository, ILogger<LeapfrogCsvExportUseCase> logger)
    {
        _modelRepository = modelRepository;
        _logger = logger;
    }

    public async Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default)
    {
        try
        {
            var models = await _modelRepository.GetModelsOrderedAsync(inversionId, ct);
            if (models.Count == 0)
                return Result<ICollection<string>>.Warning("No models found for inversion");

            var directory = Path.GetDirectoryName(path) ?? ".";
            var baseName = Path.GetFileNameWithoutExtension(path);
            var aboveDoiPath = Path.Combine(directory, baseName + "_MOD_above_DOI.csv");
            var belowDoiPath = Path.Combine(directory, baseName + "_MOD_below_DOI.csv");
            var collarPath = Path.Combine(directory, baseName + "_MOD_collar.csv");

            Directory.CreateDirectory(directory);

            await WriteAboveBelowDoiFilesAsync(aboveDoiPath, belowDoiPath, models, ct);
            await WriteCollarFileAsync(collarPath, models, ct);

            _logger.LogInformation("Exported {ModelCount} models of inversion {InversionId} to Leapfrog CSV files at {Path}", models.Count, inversionId, path);
            return Result<ICollection<string>>.Success(new List<string> { aboveDoiPath, belowDoiPath, collarPath });
        }
        catch (Exception ex)
        {
            // Cancellation is logged at information level only when this token was cancelled. Any
            // other exception is logged as an error. Both cases return a failure carrying the
            // exception message.
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
                _logger.LogInformation("Leapfrog CSV export of inversion {InversionId} was cancelled", inversionId);
            else
                _logger.LogError(ex, "Failed to export inversion {InversionId} to Leapfrog CSV files", inversionId);
            return Result<ICollection<string>>.Failure(ex.Message);
        }
    }

    private async Task WriteAboveBelowDoiFilesAsync(string aboveDoiPath, string belowDoiPath, IList<ExportModel> models, CancellationToken ct)
    {
        // Both interval files are filled in the same loop, and each layer is routed by where its
        // depth range lies relative to the DOI.
        using var aboveWriter = new StreamWriter(aboveDoiPath);
        using var belowWriter = new StreamWriter(belowDoiPath);

        await aboveWriter.WriteLineAsync("Hole_ID,DepthFrom,DepthTo,Resistivity (ohm m),Conductivity (mS/m)");
        await belowWriter.WriteLineAsync("Hole_ID,DepthFrom,DepthTo,Resistivity (ohm m),Conductivity (mS/m)");

        for (var i = 0; i < models.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var model = models[i];
            // The id comes from the model's index, not from a count of written holes. A model
            // skipped here leaves a gap in the interval files, but the collar file still has a row
            // for it.
            var holeId = $"ID{i + 1}";
            var resistivities = model.Resistivity ?? Array.Empty<double>();
            var thicknesses = model.Thickness ?? Array.Empty<double>();
            if (resistivities.Length == 0)
                continue;

            var nLayers = resistivities.Length;
            var depthTop = 0.0;
            var doi = model.Doi;

            for (var l = 0; l < nLayers; l++)
            {
                // Negative thicknesses count as zero. A missing thickness is 20 m for the last
                // (half-space) layer and 0 for any other layer. For example, three resistivities
                // with thicknesses [5, 10] give intervals 0–5, 5–15 and 15–35.
                var h = l < thicknesses.Length
                    ? Math.Max(0, thicknesses[l])
                    : (l == nLayers - 1 ? 20.0 : 0.0);
                var depthBottom = depthTop + h;
                var res = resistivities[l];
                var cond = ComputeConductivityMsPerM(res);

                // A layer that straddles the DOI is split. With a DOI of 12, the 5–15 layer goes
                // to the above file as 5–12 and to the below file as 12–15. A layer ending exactly
                // at the DOI goes only above; one starting exactly there goes only below.
                if (depthTop < doi)
                {
                    var dBottom = Math.Min(depthBottom, doi);
                    await aboveWriter.WriteLineAsync(string.Join(",",
                        holeId,
                        ExportFormatter.Double(depthTop, "F2"),
                        ExportFormatter.Double(dBottom, "F2"),
                        ExportFormatter.Double(res, "F2"),
                        cond));
                }

                if (depthBottom > doi)
                {
                    var dTop = Math.Max(depthTop, doi);
                    await belowWriter.WriteLineAsync(string.Join(",",
                        holeId,
                        ExportFormatter.Double(dTop, "F2"),
                        ExportFormatter.Double(depthBottom, "F2"),
                        ExportFormatter.Double(res, "F2"),
                        cond));
                }

                depthTop = depthBottom;
            }
        }
    }

    private async Task WriteCollarFileAsync(string path, IList<ExportModel> models, CancellationToken ct)
    {
        using var writer = new StreamWriter(path);
        await writer.WriteLineAsync("Hole_ID,Easting,Northing,Elevation,Model_Depth,DOI_Standard,Residual");

        for (var i = 0; i < models.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var model = models[i];
            var holeId = $"ID{i + 1}";
            var thicknesses = model.Thickness ?? Array.Empty<double>();
            // A model with no resistivities still gets a collar row, with a Model_Depth of 0.
            var layerCount = (model.Resistivity ?? Array.Empty<double>()).Length;

            // Same per-layer + halfspace 20 m extension used in WriteAboveBelowDoiFilesAsync.
            var totalFileDepth = 0.0;
            for (var l = 0; l < layerCount; l++)
            {
                if (l < thicknesses.Length)
                    totalFileDepth += Math.Max(0, thicknesses[l]);
                else if (l == layerCount - 1)
                    totalFileDepth += 20.0;
            }

            // The Residual column is filled from the model's Datafit value.
            await writer.WriteLineAsync(string.Join(",",
                holeId,
                ExportFormatter.Double(model.UTM_X, "F2"),
                ExportFormatter.Double(model.UTM_Y, "F2"),
                ExportFormatter.Double(model.UTM_Z, "F2"),
                ExportFormatter.Double(totalFileDepth, "F2"),
                ExportFormatter.Double(model.Doi, "F2"),
                ExportFormatter.Double(model.Datafit, "F2")));
        }
    }

    /// <summary>
    /// Conductivity in mS/m is 1000 divided by resistivity in ohm m; for example, 50 ohm m gives
    /// 20.00. Non-positive, NaN or infinite input leaves the CSV cell empty.
    /// </summary>
    private static string ComputeConductivityMsPerM(double resistivityOhmM)
    {
        if (resistivityOhmM <= 0 || double.IsNaN(resistivityOhmM) || double.IsInfinity(resistivityOhmM))
            return string.Empty;

        return ExportFormatter.Double(1000.0 / resistivityOhmM, "F2");
    }
}
