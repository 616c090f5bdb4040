/*
 * Follows the same shape as the data exporter for GPS output: format metadata plus raw and station
 * exports to a path.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IGpsExporter
{
    string FormatName { get; }
    string FileExtension { get; }
    string DescriptionKey { get; }
    Task ExportRawDataAsync(long projectId, string path, CancellationToken ct = default);
    Task ExportStationDataAsync(long projectId, string path, CancellationToken ct = default);
}
