using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using OxyPlot.Annotations;
using TEMImage.Features.ProfilePlot.Presentation.Infrastructure;
using TEMImage.Features.ProfilePlot.Presentation.ViewModels;
using TEMImage.Features.ProfilePlot.Presentation.Views;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Contracts.ProfilePlot;
using static TEMImage.Tests.Plots.PlottingWindowTests;

namespace TEMImage.Tests.Plots;

public class ProfilePlotTests
{
    [AvaloniaFact]
    public async Task A_profile_drawn_along_a_line_opens_its_plot_with_the_models_near_it()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        // Resolved and discarded, so the window manager exists before the profile is created and
        // its window can be caught below.
        workspace.Get<ProfilePlotWindowManager>();
        var line = (await workspace.Survey.StationsAsync()).Where(s => s.LineNumber == 1).OrderBy(s => s.UtmX).ToList();
        var toLatLng = new CoordinateTransform(CoordinateTransform.EPSG(32632), CoordinateTransform.LatLng);
        // Stations are in UTM zone 32N (EPSG 32632), but profile points take latitude and
        // longitude. Transform returns (lon, lat), so the pair is swapped.
        ProfilePointDto Point(double x, double y)
        {
            var (lon, lat) = toLatLng.Transform(x, y);
            return new ProfilePointDto(lat, lon);
        }
        var opened = new List<Window>();
        using var _ = Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => opened.Add(window));

        var created = await workspace.Get<ICreateProfileContract>().CreateAsync(
            new ProfileCreationRequestDto("Along line 1", workspace.InversionRunId, 50),
            [Point(line[0].UtmX - 5, line[0].UtmY), Point(line[^1].UtmX + 5, line[^1].UtmY)]);

        Assert.True(created.IsSuccess, created.ToString());
        await UntilAsync(() => opened.OfType<ProfilePlotWindow>().Any());
        var profile = (ProfilePlotViewModel)opened.OfType<ProfilePlotWindow>().Single().DataContext!;
        await UntilAsync(() => profile.ModelPlotVm.PlotModel.Annotations.OfType<RectangleAnnotation>().Any());
    }
}
