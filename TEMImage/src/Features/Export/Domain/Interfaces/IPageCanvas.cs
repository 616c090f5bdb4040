/*
 * Draws one PDF page. It can add a header with the page number and total pages, a model plot with
 * a legend, DPI, EPSG, optional axis limits and a model unit, a map drawn asynchronously from the
 * map repository with an optional current model, and free text at a position.
 */
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IPageCanvas : IDisposable
{
    void AddHeader(string projectName, string inversionName, int pageNumber, int totalPages);
    void AddPlotAndInfo(ExportModel model, float heightPercent, string legendLabel, float dpi, int epsg, PdfAxisLimits? axisLimits, ModelUnit modelUnit);
    Task AddMap(IMapRepository mapRepo, ICollection<ExportModel> models, float heightPercent, int epsg, ExportModel? currentModel = null);
    void DrawText(string text, float x, float y);
}
