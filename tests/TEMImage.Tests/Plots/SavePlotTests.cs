/*
 * Checks that the model plot of an inverted line survives export to both image formats. The test
 * opens the plotting window over a shared workspace and waits until the section and the
 * workspace's inversion run have both loaded. It then plots that run's models through the use case
 * and builds the export plot from them before saving. The PNG is checked by decoding it and
 * reading its size, and the SVG by reading its text for the XML header, the palette id and
 * rectangles.
 */
using Avalonia.Headless.XUnit;
using OxyPlot.Annotations;
using SkiaSharp;
using TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;
using TEMImage.Shared.Utilities.SavePlot;
using TEMImage.Tests.Data;
using static TEMImage.Tests.Plots.PlottingWindowTests;

namespace TEMImage.Tests.Plots;

public class SavePlotTests
{
    /// <summary>
    /// The model plot of the shown line, built for export as the export command builds it, saved
    /// as PNG and SVG with its colour scale beside it.
    /// </summary>
    [AvaloniaFact]
    public async Task The_model_plot_is_saved_as_png_and_svg()
    {
        using var workspace = await PlotWorkspace.CreateAsync();
        using var folder = new TempFolder();
        var section = await OpenPlottingWindowAsync(workspace);
        var data = section.ModelVM.Data;
        // Both conditions must hold before the use case runs: CurrentSection is dereferenced with
        // ! on the next line, and the run's models are only asked for once the run is listed among
        // the available inversions.
        await UntilAsync(() => data.CurrentSection is not null && data.AvailableInversions.Any(i => i.InversionRunId == workspace.InversionRunId));
        var models = (await workspace.Get<IPlotModelsUseCase>().ExecuteAsync(data.CurrentSection!, workspace.InversionRunId)).ToList();
        var plot = await section.ModelVM.DisplayHost.BuildExportPlotModelAsync(models, useDepth: false);

        await SavePlot.ExportAsync(folder.File("line.png"), plot, section.ColorScale, SavePlotFormat.Png, 96, targetPlotWidth: 1200, targetPlotHeight: 400);
        await SavePlot.ExportAsync(folder.File("line.svg"), plot, section.ColorScale, SavePlotFormat.Svg, 96, targetPlotWidth: 1200, targetPlotHeight: 400);

        Assert.NotEmpty(models);
        Assert.Contains(plot.Annotations, a => a is RectangleAnnotation);
        using var png = SKBitmap.Decode(folder.File("line.png"));
        Assert.Equal(400, png.Height);
        // The height matches the requested 400 pixels, while the width exceeds the requested 1200
        // because the colour scale is placed outside the plot area.
        Assert.True(png.Width > 1200, "the colour scale column sits right of the plot");
        var svg = await File.ReadAllTextAsync(folder.File("line.svg"));
        Assert.StartsWith("<?xml", svg);
        Assert.Contains("saveplot_palette", svg);
        Assert.Contains("<rect", svg);
    }
}
