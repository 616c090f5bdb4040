/*
 * Exports one inversion's models as a legacy ASCII VTK polydata file. CurtainMeshBuilder turns the
 * models into a mesh using the chosen interpolation and DOI masking, and Compact flattens it into
 * point and cell arrays. The writer then emits the header, the point coordinates, the
 * quadrilaterals and four per-cell scalar arrays, in the order the format requires. The count
 * written in each section header must match the lines that follow it. Missing models and meshes
 * without cells give warnings, and errors or cancellation give a failed result.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Formatting;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Features.Export.Domain.Vtk;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.UseCases;

/// <summary>
/// Writes the models as curtain sections along their lines into a legacy ASCII VTK polygon file:
/// one quadrilateral per layer between neighbouring columns, with the resistivity, line, station
/// and layer of each cell as cell data.
/// </summary>
public class VisualizationToolkitExportUseCase(
    IModelRepository modelRepository,
    IProjectInfoRepository projectInfoRepository,
    ILogger<VisualizationToolkitExportUseCase> logger) : IVtkExporter
{
    public string FormatName => "VTK";
    public string FileExtension => ".vtk";
    public string DescriptionKey => "Export_FormatDesc_Vtk";
    public bool RequiresFolderSelection => false;

    /// <summary>
    /// The generic entry point uses the default VTK options.
    /// </summary>
    public Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default) =>
        ExportVtkAsync(path, inversionId, VtkExportOptions.Default, ct);

    public async Task<Result<ICollection<string>>> ExportVtkAsync(string path, long inversionId, VtkExportOptions options, CancellationToken ct = default)
    {
        try
        {
            var models = await modelRepository.GetModelsOrderedAsync(inversionId, ct);
            if (models.Count == 0)
                return Result<ICollection<string>>.Warning("No models found for inversion");

            var mesh = CurtainMeshBuilder.Build(models, options.Interpolate, options.MaskBelowDoi, ct);
            // Models exist but produced no cell, as when no line has two models; no file is
            // written.
            if (mesh.CellCount == 0)
                return Result<ICollection<string>>.Warning("No line has two models to span a section");

            // Points is a flat x, y, z array and cells a flat array of four point indices per
            // quadrilateral, as the loops below read them.
            var (points, cells) = mesh.Compact();
            string inversionName = await projectInfoRepository.GetInversionName(inversionId);
            path = Path.ChangeExtension(path, FileExtension);
            await using var writer = new StreamWriter(path);
            await writer.WriteLineAsync("# vtk DataFile Version 3.0");
            await writer.WriteLineAsync($"{inversionName} resistivity sections");
            await writer.WriteLineAsync("ASCII");
            await writer.WriteLineAsync("DATASET POLYDATA");
            // Each point takes three entries, so 30 entries give POINTS 10.
            await writer.WriteLineAsync($"POINTS {points.Length / 3} double");
            for (int i = 0; i < points.Length; i += 3)
            {
                await writer.WriteLineAsync(
                    $"{ExportFormatter.Double(points[i], "F3")} {ExportFormatter.Double(points[i + 1], "F3")} {ExportFormatter.Double(points[i + 2], "F3")}");
            }

            int cellCount = cells.Length / 4;
            // The second number is the count of integers in the polygon list: each row holds the
            // vertex count 4 plus four indices, so 2 cells give POLYGONS 2 10.
            await writer.WriteLineAsync($"POLYGONS {cellCount} {cellCount * 5}");
            for (int i = 0; i < cells.Length; i += 4)
            {
                await writer.WriteLineAsync($"4 {cells[i]} {cells[i + 1]} {cells[i + 2]} {cells[i + 3]}");
            }

            // Readers pair scalar values with polygons by position, so each array below must list
            // one value per cell in the mesh's cell order.
            await writer.WriteLineAsync($"CELL_DATA {cellCount}");
            await WriteScalarsAsync(writer, "Resistivity", "double", mesh.Resistivities.Select(r => ExportFormatter.Double(r, "E5")));
            await WriteScalarsAsync(writer, "Line", "int", mesh.LineNumbers.Select(v => ExportFormatter.Int(v)));
            await WriteScalarsAsync(writer, "Station", "int", mesh.StationNumbers.Select(v => ExportFormatter.Int(v)));
            await WriteScalarsAsync(writer, "Layer", "int", mesh.Layers.Select(v => ExportFormatter.Int(v)));

            logger.LogInformation("Exported {CellCount} cells of inversion {InversionId} to VTK at {Path}", cellCount, inversionId, path);
            return Result<ICollection<string>>.Success(new List<string> { path });
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
                logger.LogInformation("VTK export of inversion {InversionId} was cancelled", inversionId);
            else
                logger.LogError(ex, "Failed to export inversion {InversionId} to VTK", inversionId);
            return Result<ICollection<string>>.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Writes one named scalar array with the default lookup table; joining with newlines and the
    /// closing WriteLine put every value on its own line.
    /// </summary>
    private static async Task WriteScalarsAsync(TextWriter writer, string name, string type, IEnumerable<string> values)
    {
        await writer.WriteLineAsync($"SCALARS {name} {type} 1");
        await writer.WriteLineAsync("LOOKUP_TABLE default");
        await writer.WriteLineAsync(string.Join('\n', values));
    }
}
