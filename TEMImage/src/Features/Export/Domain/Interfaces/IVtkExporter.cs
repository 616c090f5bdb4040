/*
 * Adds an export call with explicit VTK export options on top of the model exporter contract.
 */
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IVtkExporter : IModelExporter
{
    Task<Result<ICollection<string>>> ExportVtkAsync(string path, long inversionId,
        VtkExportOptions options, CancellationToken ct = default);
}
