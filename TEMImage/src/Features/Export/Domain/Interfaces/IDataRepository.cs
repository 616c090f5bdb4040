/*
 * Reads export data for a project: the maximum gate counts, plus raw data and station data, each
 * returned already ordered as a collection.
 */
using TEMImage.Features.Export.Domain.Entities;

namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IDataRepository
{
    Task<MaxGateCounts> GetMaxGatesAsync(long projectId, CancellationToken ct = default);
    Task<ICollection<ExportData>> GetOrderedRawDataAsync(long projectId, CancellationToken ct = default);
    Task<ICollection<ExportData>> GetOrderedStationDataAsync(long projectId, CancellationToken ct = default);
}
