using TEMImage.Shared.Contracts.GateProcessing;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Processing;

public class GateProcessingTests
{
    [Fact]
    public async Task Gates_switched_off_on_a_line_leave_too_few_and_switching_one_back_on_recounts_them()
    {
        using var ws = await ProcessingWorkspace.CreateAsync();
        await ws.ProcessAsImportAsync();
        var gates = ws.Get<IGateProcessingContract>();

        // The low moment needs two gates in use.
        var disabled = await gates.SetFilteringByLineAsync(
            new LineGateProcessingRequest((int)ws.ProjectId, [1], MomentFilter.Low, SourceType.StationStack, Gates: [1, 2]), disable: true);

        var stations = await ws.StationsAsync();
        var lineOneLow = stations.Where(s => s is { LineNumber: 1, TransmitterMoment: MomentType.Low }).ToList();
        Assert.Equal(lineOneLow.Select(s => s.StationId).Order(), disabled.StationIds.Order());
        // Gate 0 is not disabled by hand but flagged TooFewGates, because switching off gates 1
        // and 2 leaves it as the only gate in use.
        Assert.All(lineOneLow, s => Assert.Equal(
            [FilteringReason.TooFewGates, FilteringReason.ManualDisable, FilteringReason.ManualDisable], s.Filtered));
        Assert.All(stations.Except(lineOneLow), s => Assert.All(s.Filtered, reason => Assert.Equal(FilteringReason.None, reason)));

        // Re-enabling gate 2 alone brings the count in use back to two, so gate 0 loses its
        // TooFewGates flag and gate 2 is marked ManualEnable rather than None.
        await gates.SetFilteringByLineAsync(
            new LineGateProcessingRequest((int)ws.ProjectId, [1], MomentFilter.Low, SourceType.StationStack, Gates: [2]), disable: false);

        Assert.All((await ws.StationsAsync()).Where(s => s is { LineNumber: 1, TransmitterMoment: MomentType.Low }),
            s => Assert.Equal([FilteringReason.None, FilteringReason.ManualDisable, FilteringReason.ManualEnable], s.Filtered));
    }
}
