/*
 * Reads the export models of one inversion and returns them ordered as a list.
 */
using TEMImage.Features.Export.Domain.Entities;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IModelRepository
{
    Task<IList<ExportModel>> GetModelsOrderedAsync(long inversionId, CancellationToken ct = default);
}
