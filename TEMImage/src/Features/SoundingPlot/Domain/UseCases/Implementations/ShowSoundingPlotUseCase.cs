/*
 * Turns stored soundings into plot curves. ExecuteAsync reads station stacks and ExecuteRawAsync
 * reads raw soundings through the repository. Each path widens dB/dt to double, reduces standard
 * deviations to finite values or null, and pairs every value with a gate-center time from the
 * project's protocol timing. Both return an empty list when nothing is found, and throw when
 * timing is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TEMImage.Features.SoundingPlot.Domain.UseCases.Implementations;

public sealed class ShowSoundingPlotUseCase : Interfaces.IShowSoundingPlotUseCase
{
    private readonly Domain.Interfaces.ISoundingPlotRepository _repo;

    public ShowSoundingPlotUseCase(Domain.Interfaces.ISoundingPlotRepository repo)
    {
        _repo = repo;
    }

    public Task<IReadOnlyList<long>> GetRawDataIdsForStationsAsync(int projectId, IReadOnlyList<long> stationIds) => _repo.GetRawDataIdsForStationsAsync(projectId, stationIds);

    public IReadOnlyDictionary<Shared.Types.MomentType, double> GetTargetCurrents(int projectId) => _repo.GetTargetCurrents(projectId);

    public async Task<IReadOnlyList<Entities.SoundingCurve>> ExecuteAsync(
        int projectId,
        IReadOnlyList<long> stationIds,
        Shared.Types.MomentType? moment = null)
    {
        var stacks = await _repo.GetStationStacksAsync(projectId, stationIds, moment);
        // Returning before the protocol lookup means an empty selection never fails on missing
        // timing.
        if (stacks.Count == 0)
            return Array.Empty<Entities.SoundingCurve>();

        // Timing is read once per call and shared by every stack; without it no gate times can
        // exist, so the call throws.
        var protocol = _repo.GetProtocolTiming(projectId)
            ?? throw new InvalidOperationException($"Protocol timing is missing for project {projectId}. Cannot compute gate times for sounding plot.");

        var list = new List<Entities.SoundingCurve>();
        foreach (var stack in stacks)
        {
            // This is a mutable copy, so filtered gates can be overwritten with NaN below.
            var values = stack.DbDt.Select(v => (double)v).ToList();
            var sd = new List<double?>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                // Std may be null or shorter than DbDt, and missing entries become null. For
                // example, 10 values with 8 deviations leave the last two null, so sd always
                // matches values in length.
                double? s = stack.Std != null && i < stack.Std.Count ? (double?)stack.Std[i] : null;
                // Non-finite deviations also become null, so consumers see only finite numbers or
                // null.
                if (s.HasValue && (double.IsNaN(s.Value) || double.IsInfinity(s.Value))) s = null;
                sd.Add(s);
            }

            // Times are built for the full value count, so they line up one-to-one with values.
            var times = ComputeGateTimes(protocol, stack.TransmitterMoment, values.Count);

            var filtered = stack.Filtered;
            if (filtered != null)
            {
                // The loop is bounded by both lengths, so a shorter flag list leaves trailing
                // gates untouched.
                for (int i = 0; i < values.Count && i < filtered.Count; i++)
                {
                    // Only NoUsableRaw blanks a value; gates with other reasons stay plotted, and
                    // the full flag list still travels with the curve.
                    if (filtered[i].HasFlag(Shared.Types.FilteringReason.NoUsableRaw))
                        values[i] = double.NaN;
                }
            }

            // TxCurrent: populate from stack when available
            double? txCurrent = stack.TxCurrent;

            list.Add(new Entities.SoundingCurve(
                curveId: stack.StationId,
                source: Shared.Types.SourceType.StationStack,
                label: $"Station {stack.StationId}",
                gateTimes: times,
                dbDt: values,
                std: sd,
                moment: stack.TransmitterMoment,
                stationKey: stack.PhysicalStationKey,
                filtered: filtered,
                txCurrent: txCurrent));
        }

        return list;
    }

    public async Task<IReadOnlyList<Entities.SoundingCurve>> ExecuteRawAsync(
        int projectId,
        IReadOnlyList<long> rawDataIds,
        Shared.Types.MomentType? moment = null)
    {
        var raws = await _repo.GetRawSoundingsAsync(projectId, rawDataIds, moment);
        if (raws.Count == 0)
            return Array.Empty<Entities.SoundingCurve>();

        var protocol = _repo.GetProtocolTiming(projectId)
            ?? throw new InvalidOperationException($"Protocol timing is missing for project {projectId}. Cannot compute gate times for sounding plot.");

        var list = new List<Entities.SoundingCurve>();
        foreach (var raw in raws)
        {
            var rawValLen = raw.DbDt.Count;
            var values = new List<double>(rawValLen);
            // Unlike the station path, filtered gates are not set to NaN here.
            for (int i = 0; i < rawValLen; i++) values.Add((double)raw.DbDt[i]);

            var sd = new List<double?>(values.Count);
            for (int i = 0; i < values.Count; i++)
            {
                double? s = raw.Std != null && i < raw.Std.Count ? (double?)raw.Std[i] : null;
                if (s.HasValue && (double.IsNaN(s.Value) || double.IsInfinity(s.Value))) s = null;
                sd.Add(s);
            }

            var times = ComputeGateTimes(protocol, raw.Moment, values.Count);

            var filtered = raw.Filtered;

            // For example, RawDataId 42 with StationId 7 gives "Raw 42 (Station 7)", and without a
            // station it gives "Raw 42".
            string name = raw.StationId.HasValue
                ? $"Raw {raw.RawDataId} (Station {raw.StationId.Value})"
                : $"Raw {raw.RawDataId}";

            // A raw with no physical key gets one built from its own id, such as "raw:42".
            string physKey = raw.PhysicalStationKey ?? $"raw:{raw.RawDataId}";

            double? txCurrent = raw.TxCurrent;

            list.Add(new Entities.SoundingCurve(
                curveId: raw.RawDataId,
                source: Shared.Types.SourceType.RawStack,
                label: name,
                gateTimes: times,
                dbDt: values,
                std: sd,
                moment: raw.Moment,
                stationKey: physKey,
                filtered: filtered,
                txCurrent: txCurrent));
        }

        return list;
    }

    // Compute a representative gate time for each gate index by averaging the
    // open and close times for the corresponding moment. This ensures the x
    // position reflects the gate center rather than either boundary.
    private static IReadOnlyList<double> ComputeGateTimes(Entities.ProtocolTiming protocol, Shared.Types.MomentType moment, int valueCount)
    {
        // Any moment other than Low uses the high-moment lists.
        bool isLow = moment == Shared.Types.MomentType.Low;

        var opens = moment == Shared.Types.MomentType.Low ? protocol.LowMomentGateOpenTimes : protocol.HighMomentGateOpenTimes;
        var closes = isLow ? protocol.LowMomentGateCloseTimes : protocol.HighMomentGateCloseTimes;

        int n = Math.Min(opens.Count, closes.Count);
        // For example, 5 values with 3-entry gate lists get 3 computed times, then 2 NaN from the
        // fill loop.
        var res = new List<double>(valueCount);
        bool anyComputed = false;
        for (int i = 0; i < Math.Min(n, valueCount); i++)
        {
            double a = opens[i];
            double b = closes[i];
            // For example, open 10 and close 20 give 15; a center at or below zero becomes NaN
            // instead.
            double avg = (a + b) * 0.5;
            if (avg > 0.0)
            {
                res.Add(avg);
                anyComputed = true;
            }
            else
            {
                res.Add(double.NaN);
            }
        }
        // fill remaining with NaN
        for (int i = res.Count; i < valueCount; i++)
            res.Add(double.NaN);

        // This throws only when there were values to place but no gate got a positive center; a
        // zero count returns an empty list.
        if (valueCount > 0 && !anyComputed)
            throw new InvalidOperationException($"Gate time computation produced only NaN values for moment '{moment}' (valueCount={valueCount}). Check protocol gate timings.");

        return res;
    }
}
