/*
 * Stacks the filtered raw data of one file using a sounding distance.
 */
namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IStackingService
{
    Task StackFilteredRawData(long fileId, double soundingDistance, CancellationToken ct = default);
}
