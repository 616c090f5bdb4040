/*
 * Carries one required distance threshold that every object initializer must set.
 */
namespace TEMImage.Features.FileImport.Domain.Entities;

public class ProcessingOptions
{
    public required double MinimumDistanceThreshold { get; set; }
}
