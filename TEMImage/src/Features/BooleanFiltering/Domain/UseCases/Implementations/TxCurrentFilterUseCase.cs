/*
 * Turns the low and high moment current targets, each with its own percentage tolerance, into one
 * accepted transmitter current range that covers both moments.
 */
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;

namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Implementations;

public class TxCurrentFilterUseCase : ITxCurrentFilterUseCase
{
    /// <summary>
    /// Example: targets 10 and 20, with tolerances 5% and 10%, give bands of 9.5–10.5 and 18–22.
    /// The result is the lowest lower bound and the highest upper bound, so the range is (9.5, 22).
    /// </summary>
    public (double MinCurrent, double MaxCurrent) CalculateTxCurrentRange(
        double lowMomentTarget, double highMomentTarget,
        double lowTolerancePercent, double highTolerancePercent)
    {
        var lowTolerance = lowMomentTarget * (lowTolerancePercent / 100.0);
        var highTolerance = highMomentTarget * (highTolerancePercent / 100.0);

        var lowLimit = Math.Min(lowMomentTarget - lowTolerance, highMomentTarget - highTolerance);
        var highLimit = Math.Max(lowMomentTarget + lowTolerance, highMomentTarget + highTolerance);

        return (lowLimit, highLimit);
    }
}
