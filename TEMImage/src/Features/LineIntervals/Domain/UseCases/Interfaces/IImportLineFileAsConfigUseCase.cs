/*
 * Imports the line file at a path into a project, returning an int.
 */
namespace TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;

public interface IImportLineFileAsConfigUseCase
{
    Task<int> ExecuteAsync(long projectId, string path, CancellationToken ct = default);
}
