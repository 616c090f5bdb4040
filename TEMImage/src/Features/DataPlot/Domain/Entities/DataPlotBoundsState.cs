/*
 * Holds a nullable calculated min/max pair and a nullable custom Y min/max pair for each moment.
 * GetCalculated and GetCustom return the Low pair for MomentType.Low and the High pair for any
 * other moment.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.DataPlot.Domain.Entities;

public sealed record DataPlotBoundsState(
    double? LowCalculatedMinAbsDbDt,
    double? LowCalculatedMaxAbsDbDt,
    double? HighCalculatedMinAbsDbDt,
    double? HighCalculatedMaxAbsDbDt,
    double? LowCustomYMin,
    double? LowCustomYMax,
    double? HighCustomYMin,
    double? HighCustomYMax)
{
    public static DataPlotBoundsState Empty { get; } = new(null, null, null, null, null, null, null, null);

    public (double? Min, double? Max) GetCalculated(MomentType moment) =>
        moment == MomentType.Low
            ? (LowCalculatedMinAbsDbDt, LowCalculatedMaxAbsDbDt)
            : (HighCalculatedMinAbsDbDt, HighCalculatedMaxAbsDbDt);

    public (double? Min, double? Max) GetCustom(MomentType moment) =>
        moment == MomentType.Low
            ? (LowCustomYMin, LowCustomYMax)
            : (HighCustomYMin, HighCustomYMax);

    public bool HasCustom(MomentType moment)
    {
        var (min, max) = GetCustom(moment);
        // A custom range counts only when both ends are set, finite and strictly increasing, so a
        // custom min of 5 with a max of 5 returns false.
        return min.HasValue && max.HasValue && double.IsFinite(min.Value) && double.IsFinite(max.Value) && max.Value > min.Value;
    }
}
