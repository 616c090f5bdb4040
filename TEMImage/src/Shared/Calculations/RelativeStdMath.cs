using System;

namespace TEMImage.Shared.Calculations;

/// <summary>
/// Pure-math helpers for combining relative standard uncertainties.
/// </summary>
public static class RelativeStdMath {
    /// <summary>
    /// Combines a stored relative-std scalar with a relative measurement std through
    /// root-sum-of-squares:
    ///   combined = sqrt(storedRelativeStd² + addedRelativeStd²)
    /// A negative or non-finite stored value is treated as zero (no baseline).
    /// The output is unbounded; callers clamp it as needed.
    /// e.g. combine(0, 2%) = 2%, combine(2%, 2%) ≈ 2.83%, combine(2%, 3%) ≈ 3.61%.
    /// </summary>
    public static double Combine(double storedRelativeStd, double addedRelativeStd) {
        // A missing, NaN or negative baseline counts as zero, so the result equals the magnitude
        // of the added std alone.
        double aSoFar = double.IsFinite(storedRelativeStd) && storedRelativeStd > 0.0 ? storedRelativeStd : 0.0;
        // The added value is squared, so its sign does not matter. Example: combine(3%, 4%) = 5%.
        return Math.Sqrt((aSoFar * aSoFar) + (addedRelativeStd * addedRelativeStd));
    }
}
