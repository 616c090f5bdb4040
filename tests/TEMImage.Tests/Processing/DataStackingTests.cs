/*
 * Stacks each file's raw soundings into 10 m stations, without filtering first, and checks the
 * number of stations, their numbering, which soundings they used and their values.
 */
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Processing;

public class DataStackingTests
{
    [Fact]
    public async Task Stacking_groups_the_soundings_of_each_line_into_stations_every_sounding_distance()
    {
        using var ws = await ProcessingWorkspace.CreateAsync();
        var stacking = ws.Get<IDataStackingImportContract>();

        // Stacking runs without a filtering step, so every reason stays None, which the last
        // assertion checks.
        foreach (var fileId in ws.FileIds)
            await stacking.StackFilteredRawData(fileId, soundingDistance: 10, source: "FileImport");

        var raw = await ws.RawAsync();
        var stations = await ws.StationsAsync();
        // 20 soundings 2 m apart make four 10 m stations a line, each with both moments.
        Assert.Equal(16, stations.Count);
        Assert.Equal([1, 2, 3, 4], stations.Where(s => s.LineNumber == 2).Select(s => s.StationNumber).Distinct().Order());
        var first = stations.Single(s => s is { LineNumber: 1, StationNumber: 1, TransmitterMoment: MomentType.Low });
        var expectedRaw = raw.Where(r => r.FileId == ws.FileIds[0] && r.TransmitterMoment == MomentType.Low && r.GlobalProfileCoordinate < 110)
            .Select(r => r.RawDataId);
        Assert.Equal(expectedRaw.Order(), first.UsedRawIds.Order());
        // Every low sounding carries the same dB/dt, so their stack must equal it.
        Assert.Equal(ProcessingWorkspace.LowMomentDbDt, first.dBdt);
        Assert.All(stations, s => Assert.All(s.Filtered, reason => Assert.Equal(FilteringReason.None, reason)));
    }
}
