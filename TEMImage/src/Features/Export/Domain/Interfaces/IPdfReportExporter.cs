/*
 * Adds an export call that takes optional axis limits on top of the model exporter contract.
 */
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IPdfReportExporter : IModelExporter
{
    Task<Result<ICollection<string>>> ExportPdfAsync(string path, long inversionId,
        PdfAxisLimits? axisLimits, CancellationToken ct = default);
}
