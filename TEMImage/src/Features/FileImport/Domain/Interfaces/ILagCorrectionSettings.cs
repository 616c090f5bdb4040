/*
 * Read-only lag correction settings: a hold speed, a maximum interpolation gap and a correction
 * margin in metres.
 */
namespace TEMImage.Features.FileImport.Domain.Interfaces;

public interface ILagCorrectionSettings
{
    double HoldSpeed { get; }
    double MaxInterpolationGap { get; }
    double CorrectionMarginInMeters { get; }
}
