/*
 * The first test creates a profile through the create-profile contract and waits for its plot
 * window to draw models. The second test checks against a workspace database that the bar width
 * provider stores a width and raises its change event with the caller as the source.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OxyPlot.Annotations;
using TEMImage.Features.ProfilePlot.Presentation.Infrastructure;
using TEMImage.Features.ProfilePlot.Presentation.ViewModels;
using TEMImage.Features.ProfilePlot.Presentation.Views;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Contracts.ProfilePlot;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Providers.BarWidth;
using TEMImage.Tests.Data;
using static TEMImage.Tests.Plots.PlottingWindowTests;

namespace TEMImage.Tests.Plots;

public class ProfilePlotTests
{
    [AvaloniaFact]
    public async Task A_profile_drawn_along_a_line_opens_its_plot_with_the_models_near_it()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        workspace.Get<ProfilePlotWindowManager>();
        var line = (await workspace.Survey.StationsAsync()).Where(s => s.LineNumber == 1).OrderBy(s => s.UtmX).ToList();
        var toLatLng = new CoordinateTransform(CoordinateTransform.EPSG(32632), CoordinateTransform.LatLng);
        ProfilePointDto Point(double x, double y)
        {
            // Transform returns longitude first, while the DTO takes latitude first.
            var (lon, lat) = toLatLng.Transform(x, y);
            return new ProfilePointDto(lat, lon);
        }
        var opened = new List<Window>();
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));

        // Each end is moved 5 m further out, so stations from easting 1000 to 1060 give a profile
        // from 995 to 1065.
        var created = await workspace.Get<ICreateProfileContract>().CreateAsync(
            new ProfileCreationRequestDto("Along line 1", workspace.InversionRunId, 50),
            [Point(line[0].UtmX - 5, line[0].UtmY), Point(line[^1].UtmX + 5, line[^1].UtmY)]);

        // The result's text is the failure message, so a refusal shows its reason.
        Assert.True(created.IsSuccess, created.ToString());
        await UntilAsync(() => opened.OfType<ProfilePlotWindow>().Any());
        var profile = (ProfilePlotViewModel)opened.OfType<ProfilePlotWindow>().Single().DataContext!;
        await UntilAsync(() => profile.ModelPlotVm.PlotModel.Annotations.OfType<RectangleAnnotation>().Any());
    }

    /// <summary>
    /// A bar width saved from a plot is announced once, with that plot as its source, so the plot
    /// that saved it can pass over its own change.
    /// </summary>
    [Fact]
    public async Task A_saved_bar_width_is_announced_once_with_the_saving_plot_as_its_source()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("w.tiw"));
        var projectId = await db.InsertAndReturnRowIdAsync(new ProjectsTable { Name = "Fjord", CreatedAt = DateTime.UtcNow, IsChecked = true });
        // The protocol row's width of 10 is the value read back below.
        await db.InsertAsync(new ProtocolTable { ProjectId = projectId, ImportedAt = DateTime.UtcNow, BarWidth = 10 });
        var barWidths = new BarWidthProvider(db);
        Assert.Equal(10, await barWidths.GetBarWidthAsync(projectId));
        var sources = new List<object>();
        // The sources are recorded in order, so comparing the list with [plot] checks both the
        // single call and its source.
        barWidths.BarWidthChanged += (_, e) => sources.Add(e.Source);
        var plot = new object();

        // SaveBarWidthAsync takes the project id as an int.
        await barWidths.SaveBarWidthAsync(plot, (int)projectId, 25);

        Assert.Equal([plot], sources);
        Assert.Equal(25, await barWidths.GetBarWidthAsync(projectId));
        // The database is disconnected before the using disposes the temporary folder that holds
        // its file.
        db.Disconnect();
    }
}
