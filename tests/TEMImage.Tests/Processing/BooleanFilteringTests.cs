/*
 * Checks the filtering contract on a processed two-line workspace in two ways: automatic filtering
 * of soundings sent at an off-target transmitter current, and manual disabling of one gate on one
 * raw sounding. The results are read back from the raw and station tables, whose Filtered arrays
 * hold one reason per gate.
 */
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Processing;

public class BooleanFilteringTests
{
    [Fact]
    public async Task A_moment_sent_off_its_target_current_is_filtered_out_and_the_reasons_are_stored()
    {
        // 25 A is outside the high moment's 11 % band around its 30 A target.
        using var ws = await ProcessingWorkspace.CreateAsync(highMomentCurrent: 25);

        // The import order filters raw soundings before stacking, so the high-moment soundings are
        // already flagged when the stations are built.
        await ws.ProcessAsImportAsync();

        var raw = await ws.RawAsync();
        Assert.All(raw.Where(r => r.TransmitterMoment == MomentType.High),
            r => Assert.All(r.Filtered, reason => Assert.True(reason.HasFlag(FilteringReason.TxCurrent))));
        Assert.All(raw.Where(r => r.TransmitterMoment == MomentType.Low),
            r => Assert.All(r.Filtered, reason => Assert.Equal(FilteringReason.None, reason)));
        var stations = await ws.StationsAsync();
        // With every high-moment sounding filtered out, no high-moment station may have an enabled
        // gate.
        Assert.All(stations.Where(s => s.TransmitterMoment == MomentType.High),
            s => Assert.DoesNotContain(s.Filtered, reason => reason.IsEnabled()));
        Assert.All(stations.Where(s => s.TransmitterMoment == MomentType.Low),
            s => Assert.All(s.Filtered, reason => Assert.True(reason.IsEnabled(), reason.ToString())));
    }

    [Fact]
    public async Task A_gate_switched_off_on_one_sounding_is_left_out_when_its_station_is_restacked()
    {
        using var ws = await ProcessingWorkspace.CreateAsync();
        await ws.ProcessAsImportAsync();
        var station = (await ws.StationsAsync()).Single(s => s is { LineNumber: 1, StationNumber: 1, TransmitterMoment: MomentType.Low });

        // Gates = [0] disables only the first gate of the first raw sounding the station used,
        // addressed as a raw row (IsStation false) of the low moment.
        await ws.Get<IBooleanFilteringContract>().DisableGatesAsync(ws.ProjectId,
            [new FilterGatesDto { DataId = station.UsedRawIds[0], IsStation = false, IsHighMoment = false, Gates = [0] }]);

        var raw = (await ws.RawAsync()).Single(r => r.RawDataId == station.UsedRawIds[0]);
        Assert.Equal([FilteringReason.ManualDisable, FilteringReason.None, FilteringReason.None], raw.Filtered);
        var restacked = (await ws.StationsAsync()).Single(s => s.StationId == station.StationId);
        // UsedPoints counts soundings per gate: gate 0 lost one of the station's three low
        // soundings and so holds 2, while gates 1 and 2 keep 3.
        Assert.Equal([2, 3, 3], restacked.UsedPoints);
        // The sounding stays among the station's raw ids; only its gate is left out.
        Assert.Equal(station.UsedRawIds, restacked.UsedRawIds);
    }
}
