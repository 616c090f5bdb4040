/*
 * Looks up a project's name and instrument type, either from a path or from a stored project id.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Interfaces;

public interface IGetProjectInfoUseCase
{
    Task<(string name, InstrumentType instrumentType)> GetProjectInformation(string path);
    
    Task<(string name, InstrumentType instrumentType)> GetProjectInformation(long projectId);
}
