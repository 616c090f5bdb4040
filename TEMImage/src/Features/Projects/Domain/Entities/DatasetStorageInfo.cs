/*
 * Holds batch size, memory and time estimates plus a strategy label, which starts empty.
 */
namespace TEMImage.Features.Projects.Domain.Entities;

public class DatasetStorageInfo
{
    public int OptimalBatchSize { get; set; }
    public double EstimatedMemoryUsageMB { get; set; }
    public int EstimatedProcessingTimeSeconds { get; set; }
    public string RecommendedStrategy { get; set; } = "";
}
