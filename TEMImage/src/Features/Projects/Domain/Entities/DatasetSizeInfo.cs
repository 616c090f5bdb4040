/*
 * Collects datastack counts and byte sizes from sampled files, then scales the sample averages up
 * to a whole dataset. Call AddFileInfo for each sample before ExtrapolateToTotalFiles, which
 * replaces the running totals with the estimates.
 */
namespace TEMImage.Features.Projects.Domain.Entities;

public class DatasetSizeInfo
{
    public int TotalFiles { get; set; }
    public int TotalDatastacks { get; set; }
    public int EstimatedRawStackPoints { get; set; }
    public long TotalFileSizeBytes { get; set; }
    public int AverageGatesPerDatastack { get; set; }
    
    private readonly List<FileDatastackInfo> _fileInfos = new();
    
    public void AddFileInfo(FileDatastackInfo fileInfo)
    {
        _fileInfos.Add(fileInfo);
        TotalDatastacks += fileInfo.DatastackCount;
        TotalFileSizeBytes += fileInfo.FileSizeBytes;
    }
    
    /// <summary>
    /// With no samples, only TotalFiles changes and the summed totals are kept. Example: samples of
    /// 3 and 5 datastacks with 10 files give 4 × 10 = 40 datastacks.
    /// </summary>
    public void ExtrapolateToTotalFiles(int totalFileCount)
    {
        TotalFiles = totalFileCount;
        
        if (_fileInfos.Count > 0)
        {
            // Calculate averages from sample
            var avgDatastacksPerFile = _fileInfos.Average(f => f.DatastackCount);
            // Samples with zero gates are left out so they don't pull the average down; if none
            // remain, the average is 0.
            var avgGatesPerDatastack = _fileInfos.Where(f => f.EstimatedGatesPerDatastack > 0)
                                                .Select(f => f.EstimatedGatesPerDatastack)
                                                .DefaultIfEmpty(0)
                                                .Average();
            
            // Extrapolate to total
            TotalDatastacks = (int)(avgDatastacksPerFile * totalFileCount);
            AverageGatesPerDatastack = (int)avgGatesPerDatastack;
            EstimatedRawStackPoints = TotalDatastacks * AverageGatesPerDatastack;
            
            // Extrapolate file size
            var avgFileSizeBytes = _fileInfos.Average(f => f.FileSizeBytes);
            TotalFileSizeBytes = (long)(avgFileSizeBytes * totalFileCount);
        }
    }
}
