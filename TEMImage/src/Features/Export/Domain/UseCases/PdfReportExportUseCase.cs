/*
 * Builds a PDF report for one inversion with one page per model, in the repository's order. It
 * reads the models, then the project and inversion names and the EPSG code, and picks the plot
 * legend from the current display unit. Each page is opened, given its header, plot with info
 * lines and map, and disposed before the document's EndPage is called. The document is closed
 * inside its using block. Failures and cancellation return a failed result.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Features.Export.Domain.Interfaces;
using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.UseCases;

/// <summary>
/// Writes a PDF report with one page per model: the page header, the model's 1D plot beside its
/// info lines, and a map of all the inversion's stations with this one highlighted.
/// </summary>
public class PdfReportExportUseCase(
    IModelRepository modelRepository,
    IProjectInfoRepository projectInfoRepository,
    IMapRepository mapRepository,
    ICreatePdf createPdf,
    IModelDisplayUnit modelDisplayUnit,
    ILogger<PdfReportExportUseCase> logger) : IPdfReportExporter
{
    /// <summary>Share of the page below the header the 1D plot takes; the map fills the rest.</summary>
    private const float PlotHeightFraction = 0.45f;
    /// <summary>
    /// Resolution handed to the page for rendering the 1D plot.
    /// </summary>
    private const float PlotDpi = 96;

    public string FormatName => "PDF";
    public string FileExtension => ".pdf";
    public string DescriptionKey => "Export_FormatDesc_Pdf";
    public bool RequiresFolderSelection => false;

    /// <summary>
    /// The generic exporter entry point passes no axis limits.
    /// </summary>
    public Task<Result<ICollection<string>>> ExportModelAsync(string path, long inversionId, CancellationToken ct = default) =>
        ExportPdfAsync(path, inversionId, null, ct);

    public async Task<Result<ICollection<string>>> ExportPdfAsync(string path, long inversionId, PdfAxisLimits? axisLimits, CancellationToken ct = default)
    {
        try
        {
            var models = await modelRepository.GetModelsOrderedAsync(inversionId, ct);
            if (models.Count == 0)
                return Result<ICollection<string>>.Warning("No models found for inversion");

            long projectId = await projectInfoRepository.GetProjectIdFromInversionId(inversionId);
            // Missing names become empty strings, so the page header always gets text.
            string projectName = await projectInfoRepository.GetProjectName(projectId) ?? string.Empty;
            string inversionName = await projectInfoRepository.GetInversionName(inversionId) ?? string.Empty;
            int epsg = await projectInfoRepository.GetEpsgFromInversion(inversionId);
            var unit = modelDisplayUnit.DisplayUnit;
            string legend = unit == ModelUnit.Conductivity ? Resources.Export_Pdf1DTitleConductivity : Resources.Export_Pdf1DTitleResistivity;

            path = Path.ChangeExtension(path, FileExtension);
            using (var document = createPdf.Create(path))
            {
                for (int i = 0; i < models.Count; i++)
                {
                    // Cancellation is checked once per page, so a page already started is finished
                    // first.
                    ct.ThrowIfCancellationRequested();
                    using (var page = document.BeginPage())
                    {
                        // Pages are numbered from 1, as page i + 1 of the model count.
                        page.AddHeader(projectName, inversionName, i + 1, models.Count);
                        page.AddPlotAndInfo(models[i], PlotHeightFraction, legend, PlotDpi, epsg, axisLimits, unit);
                        // The map gets the full model list along with the current model, so every
                        // page draws all stations of the inversion.
                        await page.AddMap(mapRepository, models, 1f, epsg, models[i]);
                    }
                    document.EndPage();
                }
                document.Close();
            }

            logger.LogInformation("Exported {ModelCount} models of inversion {InversionId} to a PDF report at {Path}", models.Count, inversionId, path);
            return Result<ICollection<string>>.Success(new List<string> { path });
        }
        catch (Exception ex)
        {
            if (ex is OperationCanceledException && ct.IsCancellationRequested)
                logger.LogInformation("PDF export of inversion {InversionId} was cancelled", inversionId);
            else
                logger.LogError(ex, "Failed to export inversion {InversionId} to a PDF report", inversionId);
            return Result<ICollection<string>>.Failure(ex.Message);
        }
    }
}
