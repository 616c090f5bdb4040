/*
 * Creates an inversion process from input, output and settings file paths.
 */
namespace TEMImage.Features.LupusInversion.Domain.Interface;

public interface IInversionProcessFactory
{
    IInversionProcess CreateInversionProcess(string inputFilePath, string outputFilePath, string settingPath);
}
