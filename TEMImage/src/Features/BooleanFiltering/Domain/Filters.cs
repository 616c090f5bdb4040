/*
 * Sets or clears per-gate FilteringReason flags on filter points, one filter per method, each
 * owning a single flag. Every method rewrites only its own flag: it is set where the gate fails
 * the test and cleared elsewhere, including when the filter is disabled, so reruns with new
 * settings leave no stale marks. Filters that read other flags (spike, minimum gates) depend on
 * the caller having run the others first. ManualEnable and ManualDisable toggle a pair of user
 * flags and report whether anything changed. Long loops check the cancellation token per gate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TEMImage.Features.BooleanFiltering.Domain.Entities;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Types;

namespace TEMImage.Features.BooleanFiltering.Domain;

public static class Filters
{
    /// <summary>
    /// Marks outliers per gate across the point list with a robust z-score: 0.6745 * |x - median| /
    /// MAD over a sliding window, compared to settings.Threshold. All points are assumed to have as
    /// many gates as the first.
    /// </summary>
    public static void FilterSpikes(List<FilterPoint> groupedData, ISpikeFilterSettings settings, CancellationToken ct)
    {
        // With spike filtering off or a single point there is nothing to compare, so only stale
        // spike flags are cleared.
        if (!settings.Enabled || groupedData.Count < 2)
        {
            foreach (FilterPoint point in groupedData)
            {
                for (int j = 0; j < point.DBdt.Count; j++)
                {
                    ct.ThrowIfCancellationRequested();
                    point.FilterReason[j] &= ~FilteringReason.Spike;
                }
            }

            return;
        }

        var gateCount = groupedData.First().DBdt.Count;

        // The window holds at least 2 points and never more than the list holds.
        int window = Math.Min(Math.Max(2, settings.WindowSize), groupedData.Count);

        for (var i = 0; i < gateCount; i++)
        {
            for (var s = 0; s < groupedData.Count; s++)
            {
                // Centres the window on s but shifts it inward at the ends so it always holds
                // window points; with 10 points and window 5, s=0 uses points 0..4 and s=9 uses
                // points 5..9.
                int start = Math.Clamp(s - window / 2, 0, groupedData.Count - window);
                // Neighbours rejected by other filters are left out of the statistics, but the
                // spike flag itself is masked off so earlier spike marks don't shrink the window.
                // The point under test stays in its own window.
                float[] values = groupedData.GetRange(start, window).Where(s => (s.FilterReason[i] & ~FilteringReason.Spike).IsEnabled()).Select(s => s.DBdt[i]).ToArray();
                double median = Statistics.Median(values);
                double mad = Statistics.Median(values.Select(v => (float)Math.Abs(v - median)).ToArray());
                // A zero MAD, for example when most window values are equal, is replaced by a tiny
                // value to avoid division by zero; any deviation then scores far above the
                // threshold.
                mad = mad > 0 ? mad : 1e-12;
                if (Math.Abs(Math.Abs(groupedData[s].DBdt[i] - median) / mad * 0.6745f) > settings.Threshold)
                {
                    groupedData[s].FilterReason[i] |= FilteringReason.Spike;
                }
                else
                {
                    groupedData[s].FilterReason[i] &= ~FilteringReason.Spike;
                }
            }
        }
    }

    /// <summary>
    /// Flags every gate of the point when its transmitter current lies outside targetTxCurrent ±
    /// targetTolerance percent; with target 10 and tolerance 5, currents from 9.5 to 10.5 inclusive
    /// pass.
    /// </summary>
    public static void FilterTxCurrent(FilterPoint point, bool filterEnabled, double targetTxCurrent, double targetTolerance, CancellationToken ct)
    {
        if (!filterEnabled)
        {
            for (int j = 0; j < point.FilterReason.Count; j++)
            {
                ct.ThrowIfCancellationRequested();
                point.FilterReason[j] &= ~FilteringReason.TxCurrent;
            }

            return;
        }

        if (point.TxCurrent < targetTxCurrent * (1.0 - targetTolerance / 100.0) || point.TxCurrent > targetTxCurrent * (1.0 + targetTolerance / 100.0))
        {
            for (int j = 0; j < point.FilterReason.Count; j++)
            {
                ct.ThrowIfCancellationRequested();
                point.FilterReason[j] |= FilteringReason.TxCurrent;
            }
        }
        else
        {
            for (int j = 0; j < point.FilterReason.Count; j++)
            {
                ct.ThrowIfCancellationRequested();
                point.FilterReason[j] &= ~FilteringReason.TxCurrent;
            }
        }
    }

    /// <summary>
    /// Flags gates whose absolute dB/dt is below settings.Minimum.
    /// </summary>
    public static void FilterDBdt(FilterPoint point, IDbDtFilterSettings settings, CancellationToken ct)
    {
        for (int i = 0; i < point.DBdt.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (!settings.Enabled)
            {
                point.FilterReason[i] &= ~FilteringReason.DbDt;
                continue;
            }

            if (Math.Abs(point.DBdt[i]) < settings.Minimum)
            {
                point.FilterReason[i] |= FilteringReason.DbDt;
            }
            else
            {
                point.FilterReason[i] &= ~FilteringReason.DbDt;
            }
        }
    }

    /// <summary>
    /// Flags gates whose dB/dt is zero or negative.
    /// </summary>
    public static void SignFilter(FilterPoint point, ISignFilterSettings settings, CancellationToken ct)
    {
        for (int i = 0; i < point.DBdt.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (!settings.Enabled)
            {
                point.FilterReason[i] &= ~FilteringReason.Sign;
                continue;
            }

            if (point.DBdt[i] <= 0)
            {
                point.FilterReason[i] |= FilteringReason.Sign;
            }
            else
            {
                point.FilterReason[i] &= ~FilteringReason.Sign;
            }
        }
    }

    /// <summary>
    /// Flags gates whose Std exceeds settings.Maximum and, once one does, every later gate as well.
    /// Gates at or before FromTime are never flagged.
    /// </summary>
    public static void FilterStd(FilterPoint point, List<double> times, IStdFilterSettings settings, CancellationToken ct)
    {
        double fromTime = Math.Max(0.0, settings.FromTime);
        var reachedThreshold = false;
        var gateFrom = 0;
        // Counts leading times not after fromTime, which assumes ascending times; with times
        // 1,2,3,4 and FromTime 2, gateFrom is 2.
        for (int i = 0; i < times.Count; i++)
        {
            if (times[i] > fromTime)
                break;

            gateFrom++;
        }

        for (int i = 0; i < point.DBdt.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (!settings.Enabled)
            {
                point.FilterReason[i] &= ~FilteringReason.Std;
                continue;
            }

            if (gateFrom > i)
            {
                point.FilterReason[i] &= ~FilteringReason.Std;
                continue;
            }

            // reachedThreshold makes the flag stick, so a high Std at gate 2 flags gates 2, 3 and
            // onward even if their own Std is low.
            if (reachedThreshold || point.Std[i] > settings.Maximum)
            {
                point.FilterReason[i] |= FilteringReason.Std;
                reachedThreshold = true;
            }
            else
            {
                point.FilterReason[i] &= ~FilteringReason.Std;
            }
        }
    }

    /// <summary>
    /// Flags all otherwise unflagged gates when too few gates remain usable, so a point keeps
    /// either enough gates or none. Reads the other filters' flags, so it needs to run after them.
    /// </summary>
    public static void FilterMinimumGates(IFilterReasonGates point, IMinimumGatesFilterSettings settings, CancellationToken ct)
    {
        // A gate whose only flag is TooFewGates still counts as used, so this filter's own earlier
        // marks do not lower the count on a rerun.
        int used = point.FilterReason.Count(r => r.IsEnabled()  || r == FilteringReason.TooFewGates);
        for (int i = 0; i < point.FilterReason.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (!settings.Enabled)
            {
                point.FilterReason[i] &= ~FilteringReason.TooFewGates;
                continue;
            }

            if ((point.FilterReason[i] == FilteringReason.None || point.FilterReason[i] == FilteringReason.TooFewGates) && used < settings.Minimum)
            {
                point.FilterReason[i] |= FilteringReason.TooFewGates;
            }
            else
            {
                point.FilterReason[i] &= ~FilteringReason.TooFewGates;
            }
        }
    }

    /// <summary>
    /// Cuts off the late gates after the first sharp bend in the log-log decay curve, counted from
    /// FromTime, stepping back BackStep gates from the bend.
    /// </summary>
    public static void SlopeFilter(FilterPoint point, List<double> times, ISlopeFilterSettings settings, CancellationToken ct)
    {
        if (!settings.Enabled)
        {
            for (int i = 0; i < point.FilterReason.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                point.FilterReason[i] &= ~FilteringReason.Slope;
            }

            return;
        }

        if (times.Count != point.DBdt.Count)
        {
            throw new ArgumentException("The number of times must be equal to the number of gates");
        }

        // Logs of absolute dB/dt and time give dv as the log-log slope between consecutive gates
        // and dv2 as the change of slope around each inner gate.
        double[] v = point.DBdt.Select(d => Math.Log10(Math.Abs(d))).ToArray();
        double[] l = times.Select(t => Math.Log10(Math.Abs(t))).ToArray();
        double[] dl = l.Skip(1).Zip(l, (a, b) => a - b).ToArray(); // Length num_gates - 1
        double[] dv = v.Skip(1).Zip(v, (a, b) => a - b).ToArray().Zip(dl, (a, b) => a / b).ToArray(); // Length num_gates - 2
        double[] dv2 = dv.Skip(1).Zip(dv, (a, b) => Math.Abs(a - b)).ToArray(); // Length num_gates - 3
        double fromTime = Math.Max(0.0, settings.FromTime);
        var gateFrom = 0;
        for (int i = 0; i < times.Count; i++)
        {
            if (times[i] > fromTime)
                break;

            gateFrom++;
        }

        var gateTo = -1;
        // dv2[i] belongs to gate i+1, so starting at gateFrom - 1 makes gate gateFrom the first
        // one tested.
        var startIndex = Math.Max(0, gateFrom - 1);
        for (int i = startIndex; i < dv2.Length; i++)
        {
            ct.ThrowIfCancellationRequested();
            int gate = i + 1;
            if (dv2[i] > settings.Threshold)
            {
                // A bend at gate 5 with BackStep 2 gives gateTo 3, so gates 4 and later are
                // flagged; with no bend gateTo stays -1 and nothing is flagged.
                gateTo = Math.Max(0, gate - settings.BackStep);
                break;
            }
        }

        for (int i = 0; i < point.DBdt.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (gateTo >= 0 && i > gateTo)
            {
                point.FilterReason[i] |= FilteringReason.Slope;
                continue;
            }

            point.FilterReason[i] &= ~FilteringReason.Slope;
        }
    }

    /// <summary>
    /// Flags gates whose used point count is below minimumUsedPoints; the minimum is raised to 1 so
    /// gates with no used points are always flagged.
    /// </summary>
    public static void FilterEnoughPoints(IStationFilterReasonGates point, int minimumUsedPoints, CancellationToken ct)
    {
        int minimum = Math.Max(minimumUsedPoints, 1);
        for (int i = 0; i < point.UsedPoints.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            if (point.UsedPoints[i] < minimum)
            {
                point.FilterReason[i] |= FilteringReason.TooFewPoints;
                continue;
            }

            point.FilterReason[i] &= ~FilteringReason.TooFewPoints;
        }
    }

    /// <summary>
    /// Sets ManualEnable and clears ManualDisable on each valid listed gate, skipping indices out
    /// of range and gates already enabled and not disabled. Returns true when at least one gate
    /// changed.
    /// </summary>
    public static bool ManualEnable(ISavableFilterPoint point, IReadOnlyList<int> gateIndices, CancellationToken ct)
    {
        var result = false;
        foreach (int gateIndex in gateIndices)
        {
            ct.ThrowIfCancellationRequested();
            if (gateIndex < 0 || gateIndex >= point.FilterReason.Count)
                continue;

            if (point.FilterReason[gateIndex].HasFlag(FilteringReason.ManualEnable) && !point.FilterReason[gateIndex].HasFlag(FilteringReason.ManualDisable))
                continue;

            point.FilterReason[gateIndex] &= ~FilteringReason.ManualDisable;
            point.FilterReason[gateIndex] |= FilteringReason.ManualEnable;

            result = true;
        }

        return result;
    }

    /// <summary>
    /// Mirror of ManualEnable: sets ManualDisable and clears ManualEnable, returning true when at
    /// least one gate changed.
    /// </summary>
    public static bool ManualDisable(ISavableFilterPoint point, IReadOnlyList<int> gateIndices, CancellationToken ct)
    {
        var result = false;
        foreach (int gateIndex in gateIndices)
        {
            ct.ThrowIfCancellationRequested();
            if (gateIndex < 0 || gateIndex >= point.FilterReason.Count)
                continue;

            if (point.FilterReason[gateIndex].HasFlag(FilteringReason.ManualDisable) && !point.FilterReason[gateIndex].HasFlag(FilteringReason.ManualEnable))
                continue;

            point.FilterReason[gateIndex] &= ~FilteringReason.ManualEnable;
            point.FilterReason[gateIndex] |= FilteringReason.ManualDisable;

            result = true;
        }

        return result;
    }
}
