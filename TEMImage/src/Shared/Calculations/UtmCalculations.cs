/*
 * Computes the straight-line Euclidean distance between two planar points.
 */
namespace TEMImage.Shared.Calculations;

public static class UtmCalculations
{
    public static double Distance(double fromX, double fromY, double toX, double toY) =>
        Math.Sqrt(Math.Pow(fromX - toX, 2) + Math.Pow(fromY - toY, 2));
}
