/*
 * Returns inversion log text, given the path of an output file.
 */
namespace TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces
{
    public interface IGetInversionLogUseCase
    {
        string GetLog(string outputFilePath);
    }
}
