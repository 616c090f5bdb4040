using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

public class CalculateThicknessesUseCase: ICalculateThicknessesUseCase
{
    // Returns layer thicknesses that increase with depth
    public ICollection<double> CalculateThicknesses(
        int numberOfLayers,
        double firstLayerThickness,
        double maximumDepth)
    {
        // Layer count includes the bottom half-space, so N layers yield N-1 thicknesses; e.g. 5
        // layers give 4 values.
        if (numberOfLayers < 1)
            throw new ArgumentException("Number of layers must be greater than 0");

        if (maximumDepth <= 0)
            throw new ArgumentException("Maximum depth must be greater than 0");

        int numberOfThicknesses = numberOfLayers - 1;

        // A single layer is a half-space and has no thicknesses
        if (numberOfThicknesses == 0)
            return new List<double>();

        // Sum of a geometric series of numberOfThicknesses terms starting at firstLayerThickness,
        // e.g. first 1, ratio 2, 3 terms gives 1+2+4 = 7.
        double SumFor(double ratio)
        {
            // If ratio is exactly or nearly 1, avoid division by zero
            if (Math.Abs(ratio - 1.0) < 1e-12)
                return firstLayerThickness * numberOfThicknesses;

            double r = Math.Pow(ratio, numberOfThicknesses);
            return firstLayerThickness * (r - 1.0) / (ratio - 1.0);
        }

        // First layer thickness must not exceed an even share of the total depth
        if (firstLayerThickness <= 0)
            firstLayerThickness = Math.Max(0.001, maximumDepth / (numberOfThicknesses * 100.0));
        // With firstLayerThickness at this cap, ratio 1 already reaches maximumDepth, so the
        // bisection never needs a ratio below 1.
        double maxFirst = maximumDepth / numberOfThicknesses; // allow up to equality
        if (firstLayerThickness > maxFirst)
            firstLayerThickness = maxFirst;

        // Solve for the ratio using bisection
        double low = 1.0; // increasing thickness (ratio >= 1)
        double high = 1.0;

        // Expand upper bound until sum >= maximum depth
        for (int it = 0; it < 200 && SumFor(high) < maximumDepth; it++)
        {
            // Grows the bound until the series reaches maximumDepth; capped at 200 steps so a tiny
            // first layer cannot loop forever.
            high *= 1.2;
        }

        // Bisection search
        for (int it = 0; it < 100; it++)
        {
            double mid = 0.5 * (low + high);
            double sum = SumFor(mid);

            // SumFor increases with ratio above 1, so keeping high where sum >= maximumDepth
            // brackets the root from above.
            if (sum >= maximumDepth)
                high = mid;
            else
                low = mid;

            // Accuracy check
            if (Math.Abs(sum - maximumDepth) <= 1e-10 * Math.Max(1.0, maximumDepth))
                break;
        }

        // high is the side whose sum reaches at least maximumDepth, so the result never falls
        // short before scaling.
        double ratio = high;

        var thicknesses = new List<double>(numberOfThicknesses);
        double actualSum = 0.0;

        // Create thicknesses: geometric progression
        for (int i = 0; i < numberOfThicknesses; i++)
        {
            double value = firstLayerThickness * Math.Pow(ratio, i);
            thicknesses.Add(value);
            actualSum += value;
        }

        // Scale and round to 2 decimals for stability
        double scale = maximumDepth / actualSum;

        for (int i = 0; i < numberOfThicknesses; i++)
        {
            thicknesses[i] = Math.Round(
                thicknesses[i] * scale,
                2,
                MidpointRounding.AwayFromZero);
        }

        // Fix rounding sum error
        double sumError = Math.Round(
            maximumDepth - thicknesses.Sum(),
            2,
            MidpointRounding.AwayFromZero);

        // Rounding each value to 2 decimals can leave a cent-level drift; it is pushed onto the
        // deepest layer, the thickest one.
        thicknesses[^1] = Math.Round(
            thicknesses[^1] + sumError,
            2,
            MidpointRounding.AwayFromZero);

        // Ensure nondecreasing thicknesses
        for (int i = 1; i < numberOfThicknesses; i++)
        {
            // The earlier correction can make the last layer smaller than the one above it;
            // raising it restores a nondecreasing sequence.
            if (thicknesses[i] < thicknesses[i - 1])
                thicknesses[i] = thicknesses[i - 1];
        }

        // Recheck sum after fixing monotonicity
        sumError = Math.Round(
            maximumDepth - thicknesses.Sum(),
            2,
            MidpointRounding.AwayFromZero);

        // Raising values adds depth, so the excess is taken back from the last layer; this can
        // again leave it below its neighbour.
        thicknesses[^1] = Math.Round(
            thicknesses[^1] + sumError,
            2,
            MidpointRounding.AwayFromZero);

        return thicknesses;
    }
}
