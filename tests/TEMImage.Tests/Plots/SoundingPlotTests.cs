using Avalonia.Headless.XUnit;
using OxyPlot.Series;
using TEMImage.Features.SoundingPlot.Presentation.ViewModels;
using TEMImage.Shared.Contracts.SoundingPlot;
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

        var plot = (SoundingPlotViewModel)workspace.Get<ISoundingPlotHostViewModel>();
        await UntilAsync(() => plot.PlotModel.Series.OfType<ScatterSeries>().Sum(s => s.Points.Count) >= stations.Count * 3);
        Assert.Equal(string.Join(",", stations.Select(s => s.StationId).Distinct()), plot.StationIdsText);
    }
}
