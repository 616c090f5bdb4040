/*
 * Computes default plot axis ranges for a project. It reads the gate times of the latest protocol
 * and the station samples from the repository, then derives per-moment time ranges (from gate
 * centres), per-moment absolute dB/dt ranges and an apparent resistivity range. ExecuteAsync
 * drives the whole flow. Each raw min/max pair goes through a Normalize method that snaps it with
 * AxisBoundSnapping, clamps it against the Default constants and falls back to a default pair when
 * the result collapses. Resistivity is computed from the already normalized time and dB/dt bounds,
 * so that normalization must run first. A stage with no usable data yields nulls instead of
 * throwing.
 */
using TEMImage.Features.PlotBounds.Domain.Entities;
using TEMImage.Features.PlotBounds.Domain.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;

namespace TEMImage.Features.PlotBounds.Domain.UseCases;

internal sealed class CalculateProjectPlotBoundsUseCase
{
    /// <summary>
    /// Each pair serves as a fallback when a snapped range collapses. As clamps they differ: time
    /// clamps only its lower end, while voltage and rhoa clamp both ends.
    /// </summary>
    private const double DefaultTimeMin = 1.0e-6;
    private const double DefaultTimeMax = 1.0e-3;
    private const double DefaultVoltageMin = 1.0e-15;
    private const double DefaultVoltageMax = 1.0e-3;
    private const double DefaultRhoaMin = 1.0;
    private const double DefaultRhoaMax = 1000.0;

    private readonly IPlotBoundsRepository _repository;

    public CalculateProjectPlotBoundsUseCase(IPlotBoundsRepository repository)
    {
        _repository = repository;
    }

    public async Task<ProjectPlotBoundsDomain> ExecuteAsync(int projectId, CancellationToken ct = default)
    {
        // With no connection, no repository call is made. Every bound is null and only the UTC
        // timestamp is filled.
        if (!_repository.IsConnected)
        {
            return CreateEmptyBounds();
        }

        // A null protocol passes through ComputeTimeBounds as four null time bounds.
        var protocol = await _repository.TryGetLatestProtocolGateTimesAsync(projectId, ct);
        var (lowMinTime, lowMaxTime, highMinTime, highMaxTime) = ComputeTimeBounds(protocol);
        (lowMinTime, lowMaxTime) = NormalizeTimeBounds(lowMinTime, lowMaxTime);
        (highMinTime, highMaxTime) = NormalizeTimeBounds(highMinTime, highMaxTime);

        var stationSamples = await _repository.GetStationSamplesAsync(projectId, ct);
        var lowMomentAbsDbDt = new List<double>(1024);
        var highMomentAbsDbDt = new List<double>(1024);

        // Cancellation is checked per sample so a long list can stop midway. Non-finite and zero
        // readings are dropped before the split by moment.
        for (var i = 0; i < stationSamples.Count; i++)
        {
            ct.ThrowIfCancellationRequested();

            var value = stationSamples[i].DbDt;
            if (!double.IsFinite(value) || value == 0.0)
                continue;

            var absoluteValue = Math.Abs(value);
            if (absoluteValue <= 0.0 || !double.IsFinite(absoluteValue))
                continue;

            // Any moment other than MomentType.Low goes to the high list.
            if (stationSamples[i].Moment == MomentType.Low)
            {
                lowMomentAbsDbDt.Add(absoluteValue);
            }
            else
            {
                highMomentAbsDbDt.Add(absoluteValue);
            }
        }

        // An empty list gives (null, null) for that moment, and later stages treat that as missing
        // data.
        var (lowMinAbsDbDt, lowMaxAbsDbDt) = NormalizeVoltageBounds(lowMomentAbsDbDt);
        var (highMinAbsDbDt, highMaxAbsDbDt) = NormalizeVoltageBounds(highMomentAbsDbDt);

        // The combined ranges span both moments. If only one moment has a value, that value is
        // used as is; if neither has one, the result is null.
        var voltageMin = MinAvailable(lowMinAbsDbDt, highMinAbsDbDt);
        var voltageMax = MaxAvailable(lowMaxAbsDbDt, highMaxAbsDbDt);
        var timeMin = MinAvailable(lowMinTime, highMinTime);
        var timeMax = MaxAvailable(lowMaxTime, highMaxTime);

        // This takes the normalized bounds, not the raw extremes, so the resistivity range matches
        // the time and dB/dt axes.
        var (rhoaMin, rhoaMax) = ComputeRhoaBounds(
            lowMinAbsDbDt,
            lowMaxAbsDbDt,
            lowMinTime,
            lowMaxTime,
            highMinAbsDbDt,
            highMaxAbsDbDt,
            highMinTime,
            highMaxTime);

        var (snappedRhoaMin, snappedRhoaMax) = NormalizeRhoaBounds(rhoaMin, rhoaMax);

        // The arguments are positional and several share the type double?, so a swapped pair would
        // still compile.
        return new ProjectPlotBoundsDomain(
            lowMinTime,
            lowMaxTime,
            highMinTime,
            highMaxTime,
            lowMinAbsDbDt,
            lowMaxAbsDbDt,
            highMinAbsDbDt,
            highMaxAbsDbDt,
            snappedRhoaMin,
            snappedRhoaMax,
            DateTime.UtcNow,
            voltageMin,
            voltageMax,
            timeMin,
            timeMax);
    }

    private static ProjectPlotBoundsDomain CreateEmptyBounds()
    {
        return new ProjectPlotBoundsDomain(
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            DateTime.UtcNow,
            null,
            null,
            null,
            null);
    }

    private static (double? LowMinTime, double? LowMaxTime, double? HighMinTime, double? HighMaxTime)
        ComputeTimeBounds(ProtocolGateTimesDomain? protocol)
    {
        if (protocol == null)
        {
            return (null, null, null, null);
        }

        var (lowMinTime, lowMaxTime) = ComputeGateCenterBounds(
            protocol.LowMomentGateOpenTimes,
            protocol.LowMomentGateCloseTimes);
        var (highMinTime, highMaxTime) = ComputeGateCenterBounds(
            protocol.HighMomentGateOpenTimes,
            protocol.HighMomentGateCloseTimes);

        return (lowMinTime, lowMaxTime, highMinTime, highMaxTime);
    }

    /// <summary>
    /// For example, (1e-5, 2e-5) gives 1e-5, (null, 2e-5) gives 2e-5 and (null, null) gives null.
    /// MaxAvailable mirrors this.
    /// </summary>
    private static double? MinAvailable(double? a, double? b)
    {
        if (a.HasValue && b.HasValue)
            return Math.Min(a.Value, b.Value);
        return a ?? b;
    }

    private static double? MaxAvailable(double? a, double? b)
    {
        if (a.HasValue && b.HasValue)
            return Math.Max(a.Value, b.Value);
        return a ?? b;
    }

    /// <summary>
    /// Collects up to four resistivities: one for each moment's (min time, min dB/dt) pair and one
    /// for each (max time, max dB/dt) pair. A single usable value, or values that are all equal,
    /// gives (null, null) because max must exceed min.
    /// </summary>
    private static (double? Min, double? Max) ComputeRhoaBounds(
        double? lowMinAbsDbDt,
        double? lowMaxAbsDbDt,
        double? lowMinTime,
        double? lowMaxTime,
        double? highMinAbsDbDt,
        double? highMaxAbsDbDt,
        double? highMinTime,
        double? highMaxTime)
    {
        var targets = new List<double>(4);

        AddApparentResistivity(targets, lowMinAbsDbDt, lowMaxAbsDbDt, lowMinTime, lowMaxTime, MomentType.Low);
        AddApparentResistivity(targets, highMinAbsDbDt, highMaxAbsDbDt, highMinTime, highMaxTime, MomentType.High);

        if (targets.Count == 0)
        {
            return (null, null);
        }

        var min = targets.Min();
        var max = targets.Max();
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            return (null, null);
        }

        return (min, max);
    }

    private static (double? Min, double? Max) NormalizeVoltageBounds(IReadOnlyList<double> samples)
    {
        if (samples.Count == 0)
        {
            return (null, null);
        }

        // Starting at the infinities means that if every sample is filtered out, both ends stay
        // infinite and the check below returns nulls.
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        for (var i = 0; i < samples.Count; i++)
        {
            var abs = samples[i];
            if (!double.IsFinite(abs) || abs <= 0.0)
            {
                continue;
            }

            if (abs < min)
            {
                min = abs;
            }

            if (abs > max)
            {
                max = abs;
            }
        }

        if (!double.IsFinite(min) || !double.IsFinite(max))
        {
            return (null, null);
        }

        var snappedMin = SnapDownDecade(min);
        // Voltage is the only caller that passes allowExtraDecade: true; the time and rhoa callers
        // pass false.
        var snappedMax = SnapUpDecade(max, allowExtraDecade: true);
        snappedMin = Math.Max(snappedMin, DefaultVoltageMin);
        snappedMax = Math.Min(snappedMax, DefaultVoltageMax);
        // If every sample lies above 1e-3, the max clamps to 1e-3 while the snapped min may sit at
        // or above it. In that case the whole range becomes 1e-15..1e-3.
        if (snappedMax <= snappedMin)
        {
            return (DefaultVoltageMin, DefaultVoltageMax);
        }

        return (snappedMin, snappedMax);
    }

    /// <summary>
    /// Only the lower end is clamped, to 1e-6. The upper end keeps its snapped value, and
    /// DefaultTimeMax is used only in the collapse fallback.
    /// </summary>
    private static (double? Min, double? Max) NormalizeTimeBounds(double? min, double? max)
    {
        if (!min.HasValue || !max.HasValue)
        {
            return (null, null);
        }

        if (!double.IsFinite(min.Value) || !double.IsFinite(max.Value) || min.Value <= 0.0 || max.Value <= 0.0)
        {
            return (null, null);
        }

        var snappedMin = SnapDownDecade(min.Value);
        var snappedMax = SnapUpDecade(max.Value, allowExtraDecade: false);
        snappedMin = Math.Max(snappedMin, DefaultTimeMin);
        if (snappedMax <= snappedMin)
        {
            return (DefaultTimeMin, DefaultTimeMax);
        }

        return (snappedMin, snappedMax);
    }

    /// <summary>
    /// If every resistivity is below 1, the min is raised to 1 while the max stays at or below 1,
    /// so the range falls back to 1..1000.
    /// </summary>
    private static (double? Min, double? Max) NormalizeRhoaBounds(double? min, double? max)
    {
        if (!min.HasValue || !max.HasValue)
        {
            return (null, null);
        }

        if (!double.IsFinite(min.Value) || !double.IsFinite(max.Value) || min.Value <= 0.0 || max.Value <= 0.0)
        {
            return (null, null);
        }

        var snappedMin = SnapDownDecade(min.Value);
        var snappedMax = SnapUpDecade(max.Value, allowExtraDecade: false);
        snappedMin = Math.Max(snappedMin, DefaultRhoaMin);
        snappedMax = Math.Min(snappedMax, DefaultRhoaMax);
        if (snappedMax <= snappedMin)
        {
            return (DefaultRhoaMin, DefaultRhoaMax);
        }

        return (snappedMin, snappedMax);
    }

    private static double SnapDownDecade(double value) =>
        AxisBoundSnapping.SnapDownToDecade(value);

    private static double SnapUpDecade(double value, bool allowExtraDecade) =>
        AxisBoundSnapping.SnapUpToDecade(value, allowExtraDecade);

    /// <summary>
    /// Pairs open[i] with close[i] and ignores any surplus in the longer list. For example, open
    /// [1e-5, 2e-5] and close [3e-5, 4e-5] give centres 2e-5 and 3e-5, so the bounds are (2e-5,
    /// 3e-5).
    /// </summary>
    internal static (double? Min, double? Max) ComputeGateCenterBounds(
        IReadOnlyList<double> open,
        IReadOnlyList<double> close)
    {
        if (open == null || close == null)
        {
            return (null, null);
        }

        var count = Math.Min(open.Count, close.Count);
        if (count <= 0)
        {
            return (null, null);
        }

        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        for (var i = 0; i < count; i++)
        {
            var value = 0.5 * (open[i] + close[i]);
            if (!double.IsFinite(value) || value <= 0.0)
            {
                continue;
            }

            if (value < min)
            {
                min = value;
            }

            if (value > max)
            {
                max = value;
            }
        }

        // A single valid centre leaves max equal to min, and that returns nulls as well.
        if (!double.IsFinite(min) || !double.IsFinite(max) || max <= min)
        {
            return (null, null);
        }

        return (min, max);
    }

    /// <summary>
    /// Each end is handled on its own: the min end needs both min values and the max end needs both
    /// max values. Each result is taken from a one-element call to ResistivityMath, and only
    /// finite, positive values are added to targets.
    /// </summary>
    internal static void AddApparentResistivity(
        List<double> targets,
        double? minDbDt,
        double? maxDbDt,
        double? minTime,
        double? maxTime,
        MomentType moment)
    {
        if (minDbDt.HasValue && minTime.HasValue)
        {
            var rho = ResistivityMath.ToApparentResistivity(
                new[] { minTime.Value }, new[] { minDbDt.Value }, moment)[0];
            if (double.IsFinite(rho) && rho > 0.0)
            {
                targets.Add(rho);
            }
        }

        if (maxDbDt.HasValue && maxTime.HasValue)
        {
            var rho = ResistivityMath.ToApparentResistivity(
                new[] { maxTime.Value }, new[] { maxDbDt.Value }, moment)[0];
            if (double.IsFinite(rho) && rho > 0.0)
            {
                targets.Add(rho);
            }
        }
    }
}
