/*
 * Returns the Line entities of a project, given its id.
 */
using TEMImage.Features.FileImport.Domain.Entities;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface IGetProjectLinesUseCase
{
    Task<List<Line>> GetProjectLines(long projectId);
}
