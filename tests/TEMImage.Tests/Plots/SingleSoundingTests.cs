using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using OxyPlot.Series;
using TEMImage.Features.LineIntervals.Domain.Calculations;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.Model1dWindow.Presentation.ViewModels;
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Features.SingleSounding.Presentation.ViewModels;
using TEMImage.Features.SingleSounding.Presentation.Windows;
using TEMImage.Features.SoundingPlot.Presentation.ViewModels;
using TEMImage.Shared.Contracts.Model1dWindow;
using TEMImage.Shared.Contracts.SingleSounding;
using static TEMImage.Tests.Plots.PlottingWindowTests;
using Model1dWindow = TEMImage.Features.Model1dWindow.Presentation.Windows.Model1dWindow;

namespace TEMImage.Tests.Plots;

public class SingleSoundingTests
{
    [AvaloniaFact]
    public async Task The_single_sounding_window_shows_a_stations_decay_curves_and_its_model()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        var station = (await workspace.Survey.StationsAsync()).First(s => s.LineNumber == 1);
        var opened = new List<Window>();
        // The test never asks the contract for the window it shows, so the handler records every
        // window that opens; disposing the subscription at the end of the test detaches the
        // handler.
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));

        await workspace.Get<ISingleSoundingDialogContract>().ShowForStationAsync(
            workspace.ProjectId, workspace.InversionRunId, 1, station.StationNumber);

        await UntilAsync(() => opened.OfType<SingleSoundingWindow>().Any());
        var sounding = (SingleSoundingViewModel)opened.OfType<SingleSoundingWindow>().Single().DataContext!;
        // The model and the decay data arrive after the window appears, so each is polled for on
        // its own; Model1dPlot is null-checked because it may not be set yet.
        await UntilAsync(() => sounding.HasModel && sounding.Model1dPlot?.Series.Count > 0);
        var decay = (SoundingPlotViewModel)sounding.DecayPlot;
        await UntilAsync(() => decay.PlotModel.Series.OfType<ScatterSeries>().Any(s => s.Points.Count > 0));
        Assert.Equal(station.StationNumber, sounding.SelectedStation?.StationNumber);
    }

    [AvaloniaFact]
    public async Task A_drawn_lines_stations_are_listed_in_the_order_the_line_runs()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        // Sorted by descending UtmX, so line1[0] is the easternmost station and line1[^1] the
        // westernmost, which the polyline below extends by 5 m at each end.
        var line1 = (await workspace.Survey.StationsAsync()).Where(s => s.LineNumber == 1).OrderByDescending(s => s.UtmX).ToList();

        // Drawn from east to west along line 1.
        var drawn = await workspace.Get<IDrawnLineRepository>().AddDrawnLineFromPolylineAsync(workspace.Survey.ProjectId, "Drawn",
            [new DrawnLineSelector.Vertex(line1[0].UtmX + 5, line1[0].UtmY), new DrawnLineSelector.Vertex(line1[^1].UtmX - 5, line1[0].UtmY)], 5);
        // The listing for the drawn line is expected to follow the drawing direction, east to west
        // here, which matches the descending sort above.
        var listed = await workspace.Get<ISingleSoundingRepository>().GetStationsAsync(workspace.ProjectId, drawn.LineNumber);

        // Distinct is needed because a station number can occur in several rows of line1; the
        // listing is expected to name each station once, in the same order.
        Assert.Equal(line1.Select(s => s.StationNumber).Distinct(), listed.Select(s => s.StationNumber));
    }

    [AvaloniaFact]
    public async Task The_1D_model_window_opens_with_a_model_and_takes_more()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        // The 1D-model window is looked for among the owned windows of the workspace's main
        // window, so that window is made the lifetime's main window and shown before the contract
        // is called.
        var lifetime = (IClassicDesktopStyleApplicationLifetime)Avalonia.Application.Current!.ApplicationLifetime!;
        lifetime.MainWindow = workspace.MainWindow;
        try
        {
            workspace.MainWindow.Show();
            var windows = workspace.Get<IModel1dWindowContract>();

            // Three resistivities with two thicknesses: the last layer has no thickness.
            windows.OpenWithModel(new Model1dWindowDialogInfo([100, 20, 500], [10, 30], 60, "L1 S1"));
            // AddModelIfOpen is called straight after OpenWithModel, and the test expects it to
            // join the window just opened, giving two models in call order.
            windows.AddModelIfOpen(new Model1dWindowDialogInfo([50, 5, 300], [8, 25], 55, "L1 S2"));

            await UntilAsync(() => workspace.MainWindow.OwnedWindows.OfType<Model1dWindow>().Any());
            var models = (Model1dWindowViewModel)workspace.MainWindow.OwnedWindows.OfType<Model1dWindow>().Single().DataContext!;
            await UntilAsync(() => models.Models.Count == 2);
            Assert.Equal(["L1 S1", "L1 S2"], models.Models.Select(m => m.Label));
            // One resistivity series per model.
            Assert.Equal(2, models.ResistivityPlotModel.Series.Count);
        }
        finally
        {
            // Clearing the lifetime's main window and closing the window keeps it from carrying
            // over into other tests that share the headless application.
            lifetime.MainWindow = null;
            workspace.MainWindow.Close();
        }
    }
}
