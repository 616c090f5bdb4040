/*
 * Declares calculating a minimum and maximum Tx current from low and high moment targets and their
 * percentage tolerances.
 */
namespace TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;

public interface ITxCurrentFilterUseCase
{
    (double MinCurrent, double MaxCurrent) CalculateTxCurrentRange(
        double lowMomentTarget,
        double highMomentTarget,
        double lowTolerancePercent,
        double highTolerancePercent
    );
}
