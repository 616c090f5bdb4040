/*
 * Each test selects the workspace's project, opens a plotting window through the plotting window
 * manager and catches it with a window-opened handler. It then polls the plot models until their
 * data has loaded, pumping the UI thread's queue between checks so that queued work gets to run.
 * UntilAsync and OpenPlottingWindowAsync are internal and static, so the profile plot tests reuse
 * them.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Features.DataPlot.Domain.Entities;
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
            // Queued UI jobs run only when the queue is pumped, so each check is preceded by a
            // drain.
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        // The condition is checked once more, so running out of time fails the test instead of
        // returning quietly.
        Assert.True(condition(), "timed out");
    }

    /// <summary>Opens a plotting window on the workspace's project, as the main window's menu does.</summary>
    internal static async Task<ProcessingSectionViewModel> OpenPlottingWindowAsync(PlotWorkspace workspace)
    {
        var opened = new List<Window>();
        // The handler is removed when the method returns, so windows opened later by other code
        // are not added to this list.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));
        workspace.Get<IActiveProjectService>().Select(workspace.ProjectId);
        workspace.Get<PlottingWindowManager>().OpenNew();
        await UntilAsync(() => opened.OfType<PlottingSectionWindow>().Any());
        // Single fails if more than one plotting window opened in the meantime.
        return (ProcessingSectionViewModel)opened.OfType<PlottingSectionWindow>().Single().DataContext!;
    }

    [AvaloniaFact]
    public async Task A_new_plotting_window_shows_the_data_plot_of_the_selected_project()
    {
        using var workspace = await PlotWorkspace.CreateAsync();

        var section = await OpenPlottingWindowAsync(workspace);

        var raw = section.DataPlotVM.TopDisplay.Plot;
        var stations = section.DataPlotVM.BottomDisplay.Plot;
        // Series gain points only as the data loads, so the series are counted after the first
        // points have arrived.
        await UntilAsync(() => stations.Series.OfType<GateLineSeries>().Any(s => s.Points.Count > 0));
        Assert.Equal(3, stations.Series.OfType<GateLineSeries>().Count());
        Assert.Contains(raw.Series.OfType<GateLineSeries>(), s => s.Points.Count > 0);
        Assert.Equal(1, workspace.Get<PlottingWindowManager>().OpenWindowCount);
    }

    [AvaloniaFact]
    public async Task The_plotting_window_shows_the_aux_data_and_the_inversion_models()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        var section = await OpenPlottingWindowAsync(workspace);
        var models = section.ModelVM.Data;
        // Selecting by Single would throw before the run's inversion is listed, so the list is
        // awaited first.
        await UntilAsync(() => models.AvailableInversions.Any(i => i.InversionRunId == workspace.InversionRunId));

        models.SelectedInversion = models.AvailableInversions.Single(i => i.InversionRunId == workspace.InversionRunId);

        var modelPlot = section.ModelVM.DisplayHost.ModelPlotVm;
        // Selecting an inversion draws the model plot; it counts as drawn once it has data and at
        // least one rectangle annotation.
        await UntilAsync(() => modelPlot.HasPlotData && modelPlot.PlotModel.Annotations.OfType<RectangleAnnotation>().Any());
        await UntilAsync(() => section.AuxPlotVM.AuxPlotModel.Series.OfType<LineSeries>().Any(s => s.Points.Count > 0));
    }

    [AvaloniaFact]
    public async Task Switching_the_data_plot_to_station_index_redraws_the_stations_and_fits_the_axis_to_them()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        var section = await OpenPlottingWindowAsync(workspace);
        var stations = section.DataPlotVM.BottomDisplay.Plot;
        await UntilAsync(() => stations.Series.OfType<GateLineSeries>().Any(s => s.Points.Count > 0));
        // A pause and a drain let loading work that is still queued finish first, so the axis
        // checked below comes from the station-index redraw.
        await Task.Delay(1000);
        Dispatcher.UIThread.RunJobs();

        section.DataPlotVM.XAxisMode = XAxisMode.StationIndex;
        Dispatcher.UIThread.RunJobs();

        ((IPlotModel)stations).Update(true);
        var axis = stations.Axes.Single(a => a.Position == AxisPosition.Bottom);
        var xs = stations.Series.OfType<GateLineSeries>().SelectMany(s => s.Points).Select(p => p.X).ToList();
        // The view spans the station indices with the fit's small pad, not the profile's metres.
        Assert.InRange(axis.ActualMinimum, xs.Min() - 0.1 * (xs.Max() - xs.Min()), xs.Min());
        Assert.InRange(axis.ActualMaximum, xs.Max(), xs.Max() + 0.1 * (xs.Max() - xs.Min()));
    }
}
