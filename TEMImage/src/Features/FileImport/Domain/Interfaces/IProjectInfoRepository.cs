/*
 * Returns a project's name and instrument type together as a named tuple.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IProjectInfoRepository
{
    Task<(string ProjectName, InstrumentType Instrument)> GetProjectInfoAsync(long projectId);
}
