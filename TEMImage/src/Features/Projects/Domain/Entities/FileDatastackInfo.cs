/*
 * One sampled file's datastack count, gates per datastack and byte size, fed to DatasetSizeInfo.
 */
namespace TEMImage.Features.Projects.Domain.Entities;

public class FileDatastackInfo
{
    public string FileName { get; set; } = "";
    public int DatastackCount { get; set; }
    public int EstimatedGatesPerDatastack { get; set; }
    public long FileSizeBytes { get; set; }
}
