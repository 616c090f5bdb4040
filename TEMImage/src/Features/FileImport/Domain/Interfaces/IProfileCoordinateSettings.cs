/*
 * Read-only profile coordinate settings: a minimum speed and a minimum distance.
 */
namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface IProfileCoordinateSettings
{
    double MinimumSpeed { get; }
    double MinimumDistance { get; }
}
