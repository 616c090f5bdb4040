/*
 * Exercises the sounding plot contract and the project plot bounds contract, reading the results
 * from the sounding plot view model that the host interface resolves to. Each test opens curves
 * through the contract and then polls the plot model until its series hold the expected points.
 * The last test stores calculated bounds, overrides them with custom limits and checks that the
 * bottom time axis takes those limits.
 */
using Avalonia.Headless.XUnit;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.SoundingPlot.Presentation.MetaData;
using TEMImage.Features.SoundingPlot.Presentation.ViewModels;
using TEMImage.Shared.Contracts.PlotBounds;
using TEMImage.Shared.Contracts.SoundingPlot;
using TEMImage.Shared.Types;
using TEMImage.Shared.UI.Abstractions;
using static TEMImage.Tests.Plots.PlottingWindowTests;

namespace TEMImage.Tests.Plots;

public class SoundingPlotTests
{
    [AvaloniaFact]
    public async Task Opening_the_sounding_plot_for_stations_draws_their_decay_curves()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        var stations = (await workspace.Survey.StationsAsync()).Where(s => s.LineNumber == 1).ToList();

        await workspace.Get<ISoundingPlotServiceContract>().OpenForStationsAsync(workspace.ProjectId, stations.Select(s => s.StationId).ToArray());

        // Cast to the concrete view model to read its PlotModel and StationIdsText.
        var plot = (SoundingPlotViewModel)workspace.Get<ISoundingPlotHostViewModel>();
        await UntilAsync(() => plot.PlotModel.Series.OfType<ScatterSeries>().Sum(s => s.Points.Count) >= stations.Count * 3);
        // StationIdsText is expected to be the distinct ids joined by commas in the order given;
        // for example, ids 4, 5 and 6 give "4,5,6".
        Assert.Equal(string.Join(",", stations.Select(s => s.StationId).Distinct()), plot.StationIdsText);
    }

    [AvaloniaFact]
    public async Task Opening_the_sounding_plot_for_a_line_after_raw_rows_draws_the_lines_stations()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        var sounding = workspace.Get<ISoundingPlotServiceContract>();
        var raw = (await workspace.Survey.RawAsync()).Where(r => r.FileId == workspace.Survey.FileIds[0]).Select(r => r.RawDataId).ToArray();
        // Raw rows of the first file are opened first, so the line request below has to replace
        // them rather than add to them.
        await sounding.OpenForRawAsync(workspace.ProjectId, raw, []);

        await sounding.OpenForLineAsync(workspace.ProjectId, 2);

        var plot = (SoundingPlotViewModel)workspace.Get<ISoundingPlotHostViewModel>();
        var line2 = (await workspace.Survey.StationsAsync()).Where(s => s.LineNumber == 2).Select(s => s.StationId).ToHashSet();
        // Each point's Tag carries its metadata, and the cast throws if a point carries anything
        // else.
        List<SoundingPointMetadata> Points() => plot.PlotModel.Series.OfType<ScatterSeries>().SelectMany(s => s.Points)
            .Select(p => (SoundingPointMetadata)p.Tag!).ToList();
        await UntilAsync(() => Points().Count > 0 && Points().All(p => p.Source == SourceType.StationStack && line2.Contains(p.CurveId)));
    }

    [AvaloniaFact]
    public async Task Plot_bounds_are_calculated_and_stored_and_custom_limits_come_back_in_the_plot()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        var bounds = workspace.Get<IProjectPlotBoundsContract>();

        // Gate centre times snapped out to whole decades.
        var calculated = await bounds.GetOrCalculateAndStoreAsync(workspace.ProjectId);
        // Only the first four limits are set; by the assertions below, the first two are the time
        // axis minimum and maximum, 2e-5 and 5e-4.
        await bounds.SetOverridesAsync(workspace.ProjectId,
            new ProjectPlotBoundsOverrides(2e-5, 5e-4, 1e-10, 1e-4, null, null, null, null, null, null, DateTime.UtcNow));
        var stations = (await workspace.Survey.StationsAsync()).Select(s => s.StationId).ToArray();
        await workspace.Get<ISoundingPlotServiceContract>().OpenForStationsAsync(workspace.ProjectId, stations);

        Assert.Equal((1e-5, 1e-3), (calculated.LowMinTime, calculated.HighMaxTime));
        // The stored HighMaxTime is still the calculated one after the overrides are set, so
        // overrides are kept apart from the stored bounds.
        Assert.Equal(calculated.HighMaxTime, (await bounds.TryGetStoredAsync(workspace.ProjectId)).HighMaxTime);
        var plot = (SoundingPlotViewModel)workspace.Get<ISoundingPlotHostViewModel>();
        var time = plot.PlotModel.Axes.Single(a => a.Position == AxisPosition.Bottom);
        // ActualMaximum is only set once the plot has updated its axes, so the test polls until it
        // reaches 5e-4 within 1e-9.
        await UntilAsync(() => plot.PlotModel.Series.Count > 0 && Math.Abs(time.ActualMaximum - 5e-4) < 1e-9);
        // Compared to nine decimal places, since 2e-5 need not come back exactly.
        Assert.Equal(2e-5, time.ActualMinimum, 9);
        Assert.True(plot.HasCustomBounds);
    }
}
