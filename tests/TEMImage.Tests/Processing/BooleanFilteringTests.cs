using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Processing;

public class BooleanFilteringTests
{
    [Fact]
    public async Task A_moment_sent_off_its_target_current_is_filtered_out_and_the_reasons_are_stored()
    {
        // 25 A is outside the high moment's 11 % band around its 30 A target.
        using var ws = await ProcessingWorkspace.CreateAsync(highMomentCurrent: 25);
        var filtering = ws.Get<IBooleanFilteringContract>();
        var stacking = ws.Get<IDataStackingImportContract>();

        foreach (var fileId in ws.FileIds)
        {
            await filtering.FilterRawAsync(fileId, "FileImport");
            await stacking.StackFilteredRawData(fileId, soundingDistance: 10, source: "FileImport");
        }
        await filtering.FilterStationAsync(ws.ProjectId, "FileImport");

        var raw = await ws.RawAsync();
        Assert.All(raw.Where(r => r.TransmitterMoment == MomentType.High),
            r => Assert.All(r.Filtered, reason => Assert.True(reason.HasFlag(FilteringReason.TxCurrent))));
        Assert.All(raw.Where(r => r.TransmitterMoment == MomentType.Low),
            r => Assert.All(r.Filtered, reason => Assert.Equal(FilteringReason.None, reason)));
        var stations = await ws.StationsAsync();
        Assert.All(stations.Where(s => s.TransmitterMoment == MomentType.High),
            s => Assert.DoesNotContain(s.Filtered, reason => reason.IsEnabled()));
        Assert.All(stations.Where(s => s.TransmitterMoment == MomentType.Low),
            s => Assert.All(s.Filtered, reason => Assert.True(reason.IsEnabled(), reason.ToString())));
    }
}
