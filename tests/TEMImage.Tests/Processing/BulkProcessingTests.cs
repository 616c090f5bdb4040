/*
 * Checks that the bulk processing service summarises each line of a processed project and flips
 * the sign of dB/dt on the chosen lines for one moment only.
 */
using TEMImage.Features.BulkProcessing.Domain.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Tests.Processing;

public class BulkProcessingTests
{
    [Fact]
    public async Task The_lines_of_a_project_are_listed_and_a_sign_flip_applies_to_every_chosen_line()
    {
        using var ws = await ProcessingWorkspace.CreateAsync();
        await ws.ProcessAsImportAsync();
        var bulk = ws.Get<IBulkProcessingService>();

        var summary = await bulk.GetGateSummaryAsync((int)ws.ProjectId);
        // Every line from the summary is chosen, and only the high moment is flipped.
        var result = await bulk.FlipAsync((int)ws.ProjectId, summary!.Lines.Select(l => l.Section).ToList(), MomentFilter.High);

        // Each line reports 4 for both moments, matching four 10 m stations per line.
        Assert.Equal([(1, 4, 4), (2, 4, 4)], summary.Lines.Select(l => (l.Section.LineNumber, l.LowCount, l.HighCount)));
        Assert.Equal((3, 3), (summary.LowGateCount, summary.HighGateCount));
        var stations = await ws.StationsAsync();
        var high = stations.Where(s => s.TransmitterMoment == MomentType.High).ToList();
        Assert.Equal(high.Select(s => s.StationId).Order(), result.StationIds.Order());
        Assert.Equal([MomentType.High], result.Moments);
        Assert.All(high, s => Assert.Equal(ProcessingWorkspace.HighMomentDbDt.Select(v => -v), s.dBdt));
        // Low-moment stations keep their values, so the flip stayed within the moment asked for.
        Assert.All(stations.Except(high), s => Assert.Equal(ProcessingWorkspace.LowMomentDbDt, s.dBdt));
    }
}
