/*
 * Holds the profile and elevation extents of a project's plot and can tell whether they form a
 * usable box.
 */
namespace TEMImage.Features.ModelPlot.Domain.Entities;

public readonly record struct ModelPlotProjectBounds(
    double ProfileMin,
    double ProfileMax,
    double ElevationMin,
    double ElevationMax)
{
    /// <summary>
    /// True only when all four values are finite and each maximum is strictly above its minimum; a
    /// zero-width or NaN range fails.
    /// </summary>
    public bool IsValid =>
        double.IsFinite(ProfileMin) &&
        double.IsFinite(ProfileMax) &&
        ProfileMax > ProfileMin &&
        double.IsFinite(ElevationMin) &&
        double.IsFinite(ElevationMax) &&
        ElevationMax > ElevationMin;
}
