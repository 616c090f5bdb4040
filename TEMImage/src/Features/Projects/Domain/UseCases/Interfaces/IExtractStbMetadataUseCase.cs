/*
 * Returns LmNoLoop, LmArea, Freq, LmCurrent and HmCurrent for a folder path, or null.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IExtractStbMetadataUseCase
{
    Task<(double? LmNoLoop, double? LmArea, double? Freq, double? LmCurrent, double? HmCurrent)?> ExecuteAsync(string? folderPath);
}
