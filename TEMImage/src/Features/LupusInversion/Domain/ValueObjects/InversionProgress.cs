/*
 * Holds an inversion run's iteration limit and its per-iteration metrics, which start as a fresh
 * empty list from Initial; record equality compares that list by reference.
 */
namespace TEMImage.Features.LupusInversion.Domain.ValueObjects
{
    public sealed record InversionProgress(int MaximumIterations, List<InversionProgress.IterationMetric> IterationMetrics)
    {
        public static InversionProgress Initial(int maximumIterations)
            => new(maximumIterations, []);

        public sealed record IterationMetric(int Iteration, double DataMisfit, double Prior, double Vertical, double Lateral,
            double RelativeChange, double TotalAbs, double IterationTimeSeconds);
    }
}
