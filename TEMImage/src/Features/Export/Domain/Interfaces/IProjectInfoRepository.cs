/*
 * Read-only lookups for export. Per project it gives geometry, waveform, gate time and filter
 * info, the name, the instrument type and the EPSG. Per inversion it gives the project id, the
 * name and the EPSG. It also lists all projects and inversions. None of these members takes a
 * cancellation token.
 */
using TEMImage.Features.Export.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IProjectInfoRepository
{
    Task<GeometryInfo> GetGeometryInfoAsync(long projectId);
    Task<WaveformInfo> GetWaveformInfoAsync(long projectId);
    Task<GateTimeInfo> GetGateTimeInfoAsync(long projectId);
    Task<FilterInfo> GetFilterInfoAsync(long projectId);
    Task<string> GetProjectName(long projectId);
    Task<string> GetInversionName(long inversionId);
    Task<ICollection<InversionInfo>> GetInversionsAsync();
    Task<long> GetProjectIdFromInversionId(long inversionId);
    Task<InstrumentType> GetInstrumentTypeFromProject(long projectId);
    Task<int> GetEpsgFromProject(long projectId);
    Task<int> GetEpsgFromInversion(long inversionId);
    Task<ICollection<ProjectInfo>> GetProjectsAsync();
}
