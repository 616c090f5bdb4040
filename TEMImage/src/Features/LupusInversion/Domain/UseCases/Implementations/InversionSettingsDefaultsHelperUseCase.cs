/*
 * Computes default inversion settings from the instrument type, model positions and gate times.
 * Several defaults split on instrument: sTEM, xTEM and sTEMp get a fixed lateral reference
 * distance and a larger SCI distance. Other instruments derive the reference distance from the
 * median spacing between consecutive models on each line. Layer boundaries are chosen from the
 * largest gate center time, and the DOI depth grows with the last layer boundary once that passes
 * the per-instrument fallback.
 */
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;

public static class InversionSettingsDefaultsHelperUseCase
{
    public const double DefaultLateralConstraintAutoScalePower = 1.0;
    /// <summary>
    /// Returned by MedianModelSpacing when no usable spacing exists.
    /// </summary>
    public const double FallbackModelSpacing = 10.0;

    public static double CalculateLateralConstraintRefDistance(
        InstrumentType instrumentType,
        IEnumerable<ModelPosition> modelPositions)
    {
        // Projects each model to its line number and position so that both overloads share one
        // calculation.
        return CalculateLateralConstraintRefDistance(
            instrumentType,
            modelPositions.Select(model => (model.LineNumber, model.Position)));
    }

    public static double CalculateLateralConstraintRefDistance(
        InstrumentType instrumentType,
        IEnumerable<(int LineNumber, double[]? Position)> models)
    {
        if (instrumentType is InstrumentType.sTEM or InstrumentType.xTEM or InstrumentType.sTEMp)
            return 20.0;

        // Median spacing rounded to whole units with midpoints away from zero, e.g. 12.5 becomes
        // 13.
        return Math.Round(MedianModelSpacing(models), 0, MidpointRounding.AwayFromZero);
    }

    public static double MedianModelSpacing(IEnumerable<(int LineNumber, double[]? Position)> models)
    {
        var spacings = new List<double>();
        // Spacings are taken only between neighbours on the same line, in input order, so a change
        // of line adds no jump; positions are not sorted first.
        foreach (var lineModels in models.GroupBy(model => model.LineNumber))
        {
            double[]? previousPosition = null;
            foreach (var model in lineModels)
            {
                var position = model.Position;
                // Positions with fewer than two coordinates are skipped without resetting
                // previousPosition, so the next valid one is measured from the last valid one.
                if (position is not { Length: >= 2 })
                    continue;

                if (previousPosition is not null)
                {
                    var dx = position[0] - previousPosition[0];
                    var dy = position[1] - previousPosition[1];
                    var spacing = Math.Sqrt((dx * dx) + (dy * dy));
                    // Zero and non-finite distances, such as repeated positions or NaN
                    // coordinates, are dropped.
                    if (double.IsFinite(spacing) && spacing > 0.0)
                        spacings.Add(spacing);
                }

                previousPosition = position;
            }
        }

        if (spacings.Count == 0)
            return FallbackModelSpacing;

        spacings.Sort();
        // E.g. spacings 8, 10, 12 and 20 give middle 2 and a median of (10 + 12) / 2 = 11, while
        // 8, 10 and 12 give 10.
        var middle = spacings.Count / 2;
        return spacings.Count % 2 == 1
            ? spacings[middle]
            : (spacings[middle - 1] + spacings[middle]) / 2.0;
    }

    public static double CalculateSciMaxDistance(InstrumentType instrumentType)
    {
        return instrumentType is InstrumentType.sTEM or InstrumentType.xTEM or InstrumentType.sTEMp ? 500 : 150;
    }

    public static DataSpace CalculateLogDataDefault(
        InstrumentType instrumentType,
        bool isOffsetLoopConfig)
    {
        return DataSpace.Linear;
    }

    public static (double FirstLayerBoundary, int LastLayerBoundary) CalculateLayerBoundaryDefaults(
        IEnumerable<double> highMomentGateCenterTimes,
        IEnumerable<double> lowMomentGateCenterTimes,
        double fallbackFirstLayerBoundary,
        int fallbackLastLayerBoundary)
    {
        // Null sequences count as empty, and with no times at all DefaultIfEmpty supplies 0, which
        // leads to the fallback below.
        var allDelays = (highMomentGateCenterTimes ?? [])
            .Concat(lowMomentGateCenterTimes ?? [])
            .DefaultIfEmpty(0.0);
        // The largest of all gate center times, from both moments, selects the boundary band.
        var earliestMomentDelay = allDelays.Max();

        if (earliestMomentDelay <= 0)
            return (fallbackFirstLayerBoundary, fallbackLastLayerBoundary);

        // E.g. a largest time of 0.0008 falls in the second band, giving 1.0 and 150; anything at
        // or above 0.005 gives 3.0 and 600.
        var boundaries = earliestMomentDelay switch
        {
            < 0.0005 => (1.0, 100),
            < 0.001  => (1.0, 150),
            < 0.005  => (1.0, 200),
            _        => (3.0, 600)
        };

        return (boundaries.Item1, boundaries.Item2);
    }

    public static double CalculateDoiMaxDepth(InstrumentType instrumentType, double lastLayerBoundary)
    {
        var fallbackDepth = instrumentType switch
        {
            InstrumentType.tTEM or InstrumentType.TEM2Go or InstrumentType.floatTEM => 200.0,
            InstrumentType.sTEMp => 300.0,
            InstrumentType.sTEM or InstrumentType.xTEM => 800.0,
            _ => 600.0
        };

        // E.g. for tTEM, a last boundary of 300 exceeds 200 and gives 450, while 150 keeps the 200
        // fallback.
        return lastLayerBoundary > fallbackDepth
            ? lastLayerBoundary * 1.5
            : fallbackDepth;
    }
}
