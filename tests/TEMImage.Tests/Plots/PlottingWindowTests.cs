using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using OxyPlot.Series;
using TEMImage.Features.DataPlot.Presentation.Components;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.UI.Views.ProcessingSection;

namespace TEMImage.Tests.Plots;

public class PlottingWindowTests
{
    /// <summary>Runs the UI thread's queue until the condition holds or the time is up.</summary>
    internal static async Task UntilAsync(Func<bool> condition, int timeoutMs = 20000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!condition() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition(), "timed out");
    }

    [AvaloniaFact]
    public async Task A_new_plotting_window_shows_the_data_plot_of_the_selected_project()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        var opened = new List<Window>();
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));
        workspace.Get<IActiveProjectService>().Select(workspace.ProjectId);

        workspace.Get<PlottingWindowManager>().OpenNew();

        await UntilAsync(() => opened.OfType<PlottingSectionWindow>().Any());
        var section = (ProcessingSectionViewModel)opened.OfType<PlottingSectionWindow>().Single().DataContext!;
        var raw = section.DataPlotVM.TopDisplay.Plot;
        var stations = section.DataPlotVM.BottomDisplay.Plot;
        await UntilAsync(() => stations.Series.OfType<GateLineSeries>().Any(s => s.Points.Count > 0));
        Assert.Equal(3, stations.Series.OfType<GateLineSeries>().Count());
        Assert.Contains(raw.Series.OfType<GateLineSeries>(), s => s.Points.Count > 0);
        Assert.Equal(1, workspace.Get<PlottingWindowManager>().OpenWindowCount);
    }
}
