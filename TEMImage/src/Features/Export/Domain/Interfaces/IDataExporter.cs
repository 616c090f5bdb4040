/*
 * Exports a project's raw data and station data to a path in one file format, which it describes
 * by a name, a file extension and a description key.
 */
namespace TEMImage.Features.Export.Domain.Interfaces;

public interface IDataExporter
{
    string FormatName { get; }
    string FileExtension { get; }
    string DescriptionKey { get; }
    Task ExportRawDataAsync(long projectId, string path, CancellationToken ct = default);
    Task ExportStationDataAsync(long projectId, string path, CancellationToken ct = default);
}
