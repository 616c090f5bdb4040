/*
 * Builds mean-resistivity grids from a fresh inversion of the survey, once for each interpolation
 * method, and checks both the numbers and the PNG images. The workspace inverts the survey and
 * reads back the stored station models. Those models give the expected range of top-layer values.
 * The map builder then turns one request into drawn layers plus a payload of per-layer log values.
 */
using SkiaSharp;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;

namespace TEMImage.Tests.Results;

/// <summary>Runs one at a time: the inversion run folder is set for the whole process.</summary>
[Collection(nameof(ResultsWorkspace))]
public class MeanResistivityMapTests
{
    [Theory]
    [InlineData(InterpolationMethod.Idw)]
    [InlineData(InterpolationMethod.Kriging)]
    public async Task Mean_resistivity_grids_are_interpolated_between_the_models_and_drawn_as_png(InterpolationMethod method)
    {
        using var ws = await ResultsWorkspace.CreateAsync();
        var inversionId = await ws.InvertAsync();
        var models = await ws.ModelsAsync(inversionId);
        // Both settings blocks go into every request, whichever method the theory case names.
        var request = new MeanResistivityMapRequest(inversionId, "Fjord maps", method, UseLogTransform: true, GridResolutionMeters: 5,
            new IdwSettings(Power: 2, SearchRadiusMeters: 60, MinNeighbors: 1, MaxNeighbors: 12),
            new KrigingSettings(RangeMeters: 100, SearchRadiusMeters: 60, Sill: 1, Nugget: 0.02, MaxNeighbors: 16, VariogramFunction.Exponential));

        var (layers, payload) = await ws.Get<IMeanResistivityMapBuilder>().BuildAsync(request);

        Assert.NotEmpty(layers);
        Assert.Equal(layers.Count, payload.Layers.Count);
        Assert.Equal(32632, payload.Epsg);
        var top = payload.Layers.Single(l => l.LayerIndex == 0);
        // Cells may hold non-finite values, so only finite ones are compared with the models.
        var values = top.LogValues.Where(double.IsFinite).ToList();
        Assert.NotEmpty(values);
        // Between the stations the top layer stays within the range the models span.
        var logs = models.Select(m => Math.Log10(m.Resistivities[0])).ToList();
        // The bounds are in log10 with a 0.05 margin: top resistivities of 10 and 100 give logs 1
        // and 2, so every value must lie between 0.95 and 2.05.
        Assert.All(values, v => Assert.InRange(v, logs.Min() - 0.05, logs.Max() + 0.05));
        using var png = SKBitmap.Decode(layers.Single(l => l.LayerIndex == 0).PngBytes);
        Assert.True(png.Width > 1 && png.Height > 1);
        // The decoded top-layer image must hold at least one fully opaque and one fully
        // transparent pixel.
        Assert.Contains(png.Pixels, pixel => pixel.Alpha == 255);
        Assert.Contains(png.Pixels, pixel => pixel.Alpha == 0);
    }
}
