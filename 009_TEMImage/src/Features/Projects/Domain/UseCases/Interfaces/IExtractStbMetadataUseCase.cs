namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

/// <summary>
/// Null when no metadata is found; each field may also be missing on its own.
/// </summary>
public interface IExtractStbMetadataUseCase
{
    Task<(double? maxFrequency, double? minFrequency, double? txArea, double? RxArea, double? currentA)?> ExecuteAsync(string folderPath);
}
