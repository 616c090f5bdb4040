/*
 * Produces mean-resistivity map layers as PNG images, either by running the grid-stack use case or
 * by re-rendering a stored payload. Both paths first take one color-mapping snapshot from the
 * display and unit settings, so every layer in a run shares the same palette and bounds.
 * BuildAsync renders each grid inside the use case's per-layer callback. RenderFromPayloadAsync
 * unflattens the stored values, renders each layer on its own pool task and sorts the results by
 * layer index. A layer that fails to render is logged and left out; it does not abort the run.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using OxyPlot;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.UseCases.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Domain.Utilities;
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Models;
using TEMImage.Features.MeanResistivityMaps.Service.Rendering;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Contracts.ModelPlot;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.MeanResistivityMaps.Service;

/// <summary>
/// Builds per-layer mean-log-resistivity grids and rasterises them to PNG.
/// </summary>
public sealed class MeanResistivityMapBuilder : IMeanResistivityMapBuilder
{
    private readonly IBuildMeanResistivityGridStackUseCase _gridStack;
    private readonly IModelPlotDisplaySettingsContract _display;
    private readonly MeanResistivityPngRenderer _renderer;
    private readonly ISettingReader<ModelUnitSettings> _modelUnitSettings;
    private readonly ILogger<MeanResistivityMapBuilder> _logger;

    public MeanResistivityMapBuilder(
        IBuildMeanResistivityGridStackUseCase gridStack,
        IModelPlotDisplaySettingsContract display,
        MeanResistivityPngRenderer renderer,
        ISettingReader<ModelUnitSettings> modelUnitSettings,
        ILogger<MeanResistivityMapBuilder> logger)
    {
        _gridStack = gridStack;
        _display = display;
        _renderer = renderer;
        _modelUnitSettings = modelUnitSettings;
        _logger = logger;
    }

    public async Task<(IReadOnlyList<MeanResistivityMapLayer> Layers, MeanResistivityGridPayload Payload)> BuildAsync(
        MeanResistivityMapRequest request,
        IProgress<string>? progress = null,
        Action<int, int>? layerProgress = null,
        CancellationToken ct = default)
    {
        // Taken once, so a settings change during a long build cannot give different layers
        // different colors.
        var mapping = SnapshotColorMapping();
        var layers = new List<MeanResistivityMapLayer>();

        var payload = await _gridStack
            .BuildAsync(
                request,
                JsonSerializer.Serialize(request),
                ctx =>
                {
                    // The palette bounds come from the snapshot, not from the grid, so colors can
                    // be compared across layers. Output goes to EPSG:3857, Web Mercator.
                    if (!_renderer.TryRenderGridToPng(
                            ctx.Grid,
                            mapping.Palette,
                            mapping.LogMin,
                            mapping.LogMax,
                            ctx.MinX,
                            ctx.MinY,
                            ctx.MaxX,
                            ctx.MaxY,
                            ctx.Epsg,
                            ctx.ResolutionMeters,
                            out var pngBytes,
                            out var extent,
                            out var error,
                            3857,
                            mapping.Unit))
                    {
                        _logger.LogWarning(
                            "Failed to render layer {LayerIndex}: {Error}",
                            ctx.LayerIndex,
                            error);
                        // Returning false tells the use case that this layer produced no image.
                        return false;
                    }

                    // Stores the layer's own log range alongside the snapshot's settings bounds,
                    // which are the values before unit conversion.
                    layers.Add(new MeanResistivityMapLayer(
                        ctx.LayerIndex,
                        ctx.CenterDepthMeters,
                        pngBytes!,
                        extent!,
                        ctx.LogMin,
                        ctx.LogMax,
                        mapping.ResistivityMin,
                        mapping.ResistivityMax));
                    return true;
                },
                progress,
                layerProgress,
                ct)
            .ConfigureAwait(false);

        return (layers, payload);
    }

    /// <summary>
    /// Renders stored layers from a persisted payload into PNG layers without running forward modelling
    /// or deterministic inversion.
    /// </summary>
    public async Task<IReadOnlyList<MeanResistivityMapLayer>> RenderFromPayloadAsync(
        MeanResistivityGridPayload payload,
        Action<int, int>? layerProgress = null,
        CancellationToken ct = default,
        int outputEpsg = 3857)
    {
        // A null or empty payload gives an empty list, not an exception.
        if (payload is null || payload.Nx <= 0 || payload.Ny <= 0 || payload.Layers.Count == 0)
        {
            return Array.Empty<MeanResistivityMapLayer>();
        }

        var mapping = SnapshotColorMapping();
        var totalLayers = payload.Layers.Count;
        // Tasks finish in any order, so each result goes into a concurrent bag tagged with its
        // layer index and is sorted at the end.
        var results = new ConcurrentBag<(int LayerIndex, MeanResistivityMapLayer Layer)>();
        var completed = 0;

        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = linkedCts.Token;

        var tasks = payload.Layers
            .Select(layer => Task.Run(() =>
            {
                // A task that starts after cancellation throws here. That task then counts as
                // cancelled, and the await below rethrows.
                token.ThrowIfCancellationRequested();
                try
                {
                    // A 100 by 80 grid needs exactly 8000 values. Any other length, or no values
                    // at all, skips the layer.
                    if (layer.LogValues is null || layer.LogValues.Length != payload.Nx * payload.Ny)
                    {
                        _logger.LogWarning(
                            "Skipping stored layer {LayerIndex}: it holds {ValueCount} values but the grid is {Nx}x{Ny}",
                            layer.LayerIndex,
                            layer.LogValues?.Length ?? 0,
                            payload.Nx,
                            payload.Ny);
                        return;
                    }

                    var grid = MeanResistivityGridUtilities.Unflatten(layer.LogValues, payload.Nx, payload.Ny);
                    // A grid with no obtainable range is skipped, and nothing is logged.
                    if (!MeanResistivityGridUtilities.TryGetGridRange(grid, out var logMin, out var logMax))
                    {
                        return;
                    }

                    // A layer extent that is zero on all four bounds counts as unset, and the
                    // payload extent is used instead.
                    var hasLayerExtent = layer.MinX != 0
                        || layer.MinY != 0
                        || layer.MaxX != 0
                        || layer.MaxY != 0;
                    var minX = hasLayerExtent ? layer.MinX : payload.MinX;
                    var minY = hasLayerExtent ? layer.MinY : payload.MinY;
                    var maxX = hasLayerExtent ? layer.MaxX : payload.MaxX;
                    var maxY = hasLayerExtent ? layer.MaxY : payload.MaxY;

                    // outputEpsg defaults to 3857, the same projection BuildAsync uses.
                    if (!_renderer.TryRenderGridToPng(
                            grid,
                            mapping.Palette,
                            mapping.LogMin,
                            mapping.LogMax,
                            minX,
                            minY,
                            maxX,
                            maxY,
                            payload.Epsg,
                            payload.ResolutionMeters,
                            out var pngBytes,
                            out var extent,
                            out var error,
                            outputEpsg,
                            mapping.Unit))
                    {
                        _logger.LogWarning(
                            "Failed to render stored layer {LayerIndex}: {Error}",
                            layer.LayerIndex,
                            error);
                        return;
                    }

                    results.Add((layer.LayerIndex, new MeanResistivityMapLayer(
                        layer.LayerIndex,
                        layer.CenterDepthMeters,
                        pngBytes!,
                        extent!,
                        logMin,
                        logMax,
                        mapping.ResistivityMin,
                        mapping.ResistivityMax)));
                }
                finally
                {
                    // Placed in finally so that skipped and failed layers still count toward
                    // progress. Interlocked is needed because the tasks run concurrently, and
                    // layerProgress may be called from any pool thread.
                    var done = Interlocked.Increment(ref completed);
                    layerProgress?.Invoke(done, totalLayers);
                }
            }, token))
            .ToList();

        try
        {
            await Task.WhenAll(tasks).ConfigureAwait(false);
        }
        catch
        {
            // Cancels the linked source and rethrows the original exception unchanged.
            linkedCts.Cancel();
            throw;
        }

        // Sorting by LayerIndex restores index order, whatever order the tasks finished in.
        return results
            .OrderBy(r => r.LayerIndex)
            .Select(r => r.Layer)
            .ToList();
    }

    private MeanResistivityColorMapping SnapshotColorMapping()
    {
        var latestMin = _display.ColorScaleMin;
        var latestMax = _display.ColorScaleMax;

        // Repairs unusable settings: a min of 0 or less, or one that is not finite, becomes 1, and
        // a max not above min becomes ten times min. For example, min 0 and max -5 become 1 and
        // 10.
        if (latestMin <= 0 || !double.IsFinite(latestMin))
        {
            latestMin = 1;
        }

        if (latestMax <= latestMin || !double.IsFinite(latestMax))
        {
            latestMax = latestMin * 10;
        }

        var unit = _modelUnitSettings.CurrentModelUnit();
        // The palette and its log10 bounds use the display-unit values, while ResistivityMin and
        // ResistivityMax keep the repaired settings values.
        var (resistivityMin, resistivityMax) = ModelUnitConversion.ToDisplayRange(latestMin, latestMax, unit);

        return new MeanResistivityColorMapping(
            _renderer.BuildPalette(
                resistivityMin,
                resistivityMax,
                _display.SelectedColorMap,
                _display.IsColorMapFlipped,
                false),
            Math.Log10(resistivityMin),
            Math.Log10(resistivityMax),
            unit,
            latestMin,
            latestMax);
    }

    /// <summary>
    /// One consistent snapshot of palette, log bounds, unit and settings range, shared by every
    /// layer in a single run.
    /// </summary>
    private sealed record MeanResistivityColorMapping(
        OxyPalette Palette,
        double LogMin,
        double LogMax,
        Shared.Types.ModelUnit Unit,
        double ResistivityMin,
        double ResistivityMax);
}
