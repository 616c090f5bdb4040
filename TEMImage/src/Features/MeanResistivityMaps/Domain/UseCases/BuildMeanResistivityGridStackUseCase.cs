/*
 * Builds a stack of gridded mean-resistivity maps for one inversion run. Station models come from
 * the repository and EPSG codes from the provider; the rest runs on a thread-pool task. There, the
 * models are cut down to those in a single EPSG, and each layer index is interpolated by kriging
 * or IDW and converted to log10. Each layer goes to the caller's handler, and only the layers it
 * accepts are kept in the returned payload. The first accepted layer fixes the header's size and
 * extent, and every early exit returns the shared empty payload.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Domain.Payloads;
using TEMImage.Features.MeanResistivityMaps.Domain.UseCases.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Domain.Utilities;

namespace TEMImage.Features.MeanResistivityMaps.Domain.UseCases;

/// <summary>
/// Orchestration: queries data, estimates raster dimensions, interpolates layers and builds the
/// grid payload. Calls the caller-supplied handler for each layer and keeps only the layers
/// the handler accepts.
/// </summary>
public sealed class BuildMeanResistivityGridStackUseCase : IBuildMeanResistivityGridStackUseCase
{
    /// <summary>Queries station models from the database.</summary>
    private readonly IStationModelRepository _stationModelRepository;

    /// <summary>Resolves the EPSG per model.</summary>
    private readonly IModelEpsgProvider _epsgProvider;

    /// <summary>Interpolation for IDW and kriging grids.</summary>
    private readonly IResistivityInterpolationUseCase _interpolation;

    private readonly ILogger<BuildMeanResistivityGridStackUseCase> _logger;

    public BuildMeanResistivityGridStackUseCase(
        IStationModelRepository stationModelRepository,
        IModelEpsgProvider epsgProvider,
        IResistivityInterpolationUseCase interpolation,
        ILogger<BuildMeanResistivityGridStackUseCase> logger)
    {
        _stationModelRepository = stationModelRepository;
        _epsgProvider = epsgProvider;
        _interpolation = interpolation;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<MeanResistivityGridPayload> BuildAsync(
        MeanResistivityMapRequest request,
        string parametersJson,
        Func<MeanResistivityGridLayerPayload, bool> tryHandleLayer,
        IProgress<string>? progress = null,
        Action<int, int>? layerProgress = null,
        CancellationToken ct = default)
    {
        // Without a database there is nothing to query, so the caller gets the zero-size,
        // layer-free payload instead of an exception.
        if (!_stationModelRepository.IsAvailable)
        {
            _logger.LogWarning(
                "Cannot build maps for inversion run {InversionRunId}: no database is connected",
                request.InversionRunId);
            return MeanResistivityGridUtilities.CreateEmptyPayload();
        }

        var rawModels = await _stationModelRepository
            .GetByInversionRunAsync(request.InversionRunId, ct)
            .ConfigureAwait(false);

        if (rawModels.Count == 0)
        {
            _logger.LogDebug(
                "No maps built: inversion run {InversionRunId} has no station models",
                request.InversionRunId);
            return MeanResistivityGridUtilities.CreateEmptyPayload();
        }

        // One lookup for the whole run, keyed by model id; ids missing from the result are given
        // EPSG 0 below.
        var epsgById = await _epsgProvider.GetEpsgByModelIdAsync(request.InversionRunId, ct)
            .ConfigureAwait(false);

        // The interpolation loop is CPU-bound, so it runs off the caller's thread. Passing ct
        // cancels the task if it has not started yet; once running, cancellation is checked at the
        // top of each layer.
        return await Task.Run(() =>
        {
            // Build the domain models while resolving EPSG. Models without a known EPSG keep the
            // sentinel 0. The first non-zero EPSG serves the whole run; models in another or no
            // EPSG are dropped because they cannot be projected into that grid.
            var models = new List<MeanResistivityModel>(rawModels.Count);
            foreach (var raw in rawModels)
            {
                int epsg = epsgById.TryGetValue(raw.ModelId, out var resolved) ? resolved : 0;
                models.Add(new MeanResistivityModel(
                    ModelId: raw.ModelId,
                    UtmX: raw.UtmX,
                    UtmY: raw.UtmY,
                    UtmZ: raw.UtmZ,
                    Resistivities: raw.Resistivities.ToArray(),
                    Thicknesses: raw.Thicknesses.ToArray(),
                    DoiMeters: raw.Doi,
                    Epsg: epsg));
            }

            // FirstOrDefault yields 0 when no model has a positive EPSG, so the order of the
            // repository rows decides the primary EPSG. For EPSGs 0, 32633 and 32632 in that
            // order, 32633 is chosen and the other two models are dropped.
            int primaryEpsg = models.Select(m => m.Epsg).FirstOrDefault(e => e > 0);
            if (primaryEpsg <= 0)
            {
                _logger.LogWarning(
                    "Cannot build maps: EPSG not available for inversion run {InversionRunId}",
                    request.InversionRunId);
                return MeanResistivityGridUtilities.CreateEmptyPayload();
            }

            var modelsInEpsg = models.Where(m => m.Epsg == primaryEpsg).ToList();
            if (modelsInEpsg.Count < models.Count)
            {
                _logger.LogDebug(
                    "Building maps for inversion run {InversionRunId} from the {Count} models in EPSG {Epsg}; {ExcludedCount} models in another or no EPSG are left out",
                    request.InversionRunId,
                    modelsInEpsg.Count,
                    primaryEpsg,
                    models.Count - modelsInEpsg.Count);
            }

            if (modelsInEpsg.Count == 0)
                return MeanResistivityGridUtilities.CreateEmptyPayload();

            // The stack is as deep as the deepest station, counting both arrays. For a station
            // with 5 resistivities and 4 thicknesses this gives 5 layers. Layer index 4 then gets
            // a NaN center depth, because center depths come only from thicknesses.
            int layersInStack = modelsInEpsg.Max(m => Math.Max(m.Resistivities.Count, m.Thicknesses.Count));
            if (layersInStack <= 0)
            {
                return MeanResistivityGridUtilities.CreateEmptyPayload();
            }

            // Average depth of each layer across the stations, computed once for the whole stack
            // and carried on the payload as the layers' center.
            var layerCenterDepths = MeanResistivityGridUtilities.ComputeLayerCenterDepths(modelsInEpsg, layersInStack);

            progress?.Report($"Building grid for {layersInStack} layer(s) using {request.Method}...");

            var layers = new List<MeanResistivityGridLayer>();
            // Header values stay unset until the first layer the handler accepts; haveRange
            // records whether that has happened.
            int sampleNx = 0, sampleNy = 0;
            double rangeMinX = 0, rangeMinY = 0, rangeMaxX = 0, rangeMaxY = 0;
            bool haveRange = false;
            int fallbackVariogramLayerCount = 0;

            for (int layer = 0; layer < layersInStack; layer++)
            {
                ct.ThrowIfCancellationRequested();

                progress?.Report($"Building grid for layer {layer + 1}/{layersInStack} using {request.Method}...");
                layerProgress?.Invoke(layer + 1, layersInStack);

                // Only used to pad the station bounding box when sizing the raster; the floor of 1
                // m keeps the padding positive.
                double searchRadiusMeters = request.Method == InterpolationMethod.Kriging
                    ? request.Kriging.SearchRadiusMeters
                    : request.Idw.SearchRadiusMeters;

                int nx, ny;
                // The inputs are identical on every pass, so every layer gets the same nx and ny.
                // With a resolution of 50 m, stations 1000 m apart in X and a radius of 500 m, the
                // X span is 2000 m and nx is ceil(40)+1 = 41. A non-positive resolution gives 400
                // x 400.
                MeanResistivityGridUtilities.ComputeGridSizeFromResolution(
                    request.GridResolutionMeters,
                    modelsInEpsg,
                    Math.Max(1.0, searchRadiusMeters),
                    out nx,
                    out ny);
                // Guarantees at least two nodes per axis whatever the sizing returned.
                nx = Math.Max(2, nx);
                ny = Math.Max(2, ny);

                InterpolationResult r;
                if (request.Method == InterpolationMethod.Kriging)
                {
                    // A nugget of 0.2 with a sill of 1.5 becomes 0.3, while a nugget of 2 stays 2.
                    // Zero or negative values skip the scaling and are clamped to 0 below.
                    double nuggetEffect = request.Kriging.Nugget;

                    // Weights of 0..1 are a fraction of the sill; larger ones are absolute.
                    if (nuggetEffect > 0d && nuggetEffect <= 1d)
                        nuggetEffect *= request.Kriging.Sill;

                    // The kriging inputs are bounded here: range at least 1 m, 4 to 256 neighbors,
                    // a strictly positive sill and a non-negative nugget and search radius.
                    r = _interpolation.BuildGridKriging(
                        modelsInEpsg,
                        layer,
                        nx,
                        ny,
                        rangeMeters: Math.Max(1.0, request.Kriging.RangeMeters),
                        maxNeighbors: Math.Clamp(request.Kriging.MaxNeighbors, 4, 256),
                        sill: Math.Max(1e-12, request.Kriging.Sill),
                        nugget: Math.Max(0.0, nuggetEffect),
                        desiredResMeters: request.GridResolutionMeters,
                        useLog: request.UseLogTransform,
                        variogram: request.Kriging.Variogram,
                        searchRadiusMeters: Math.Max(0.0, request.Kriging.SearchRadiusMeters));
                }
                else
                {
                    // IDW settings are passed through exactly as the request holds them.
                    r = _interpolation.BuildGridIdw(
                        modelsInEpsg,
                        layer,
                        nx,
                        ny,
                        power: request.Idw.Power,
                        searchRadiusMeters: request.Idw.SearchRadiusMeters,
                        minNeighbors: request.Idw.MinNeighbors,
                        desiredResMeters: request.GridResolutionMeters,
                        useLog: request.UseLogTransform);
                }

                // Counted before the empty-grid check, so layers that are skipped later still
                // count toward the fallback total.
                if (r.UsedFallbackVariogram)
                    fallbackVariogramLayerCount++;

                // A missing or empty grid drops only this layer; the loop moves on to the next
                // index.
                if (r.Grid == null || r.Grid.Length == 0)
                    continue;

                var rawGrid = ConvertToDisplayLogGrid(r.Grid);

                // A grid that is entirely NaN after the log conversion has no value range and is
                // skipped as well.
                if (!MeanResistivityGridUtilities.TryGetGridRange(rawGrid, out double gridMin, out double gridMax))
                    continue;

                var payload = new MeanResistivityGridLayerPayload(
                    LayerIndex: layer,
                    CenterDepthMeters: layerCenterDepths[layer],
                    Grid: rawGrid,
                    MinX: r.MinX,
                    MinY: r.MinY,
                    MaxX: r.MaxX,
                    MaxY: r.MaxY,
                    Epsg: primaryEpsg,
                    ResolutionMeters: request.GridResolutionMeters,
                    LogMin: gridMin,
                    LogMax: gridMax);

                bool handled;
                try
                {
                    // The handler sees the layer as a 2-D grid with its log10 range, before it is
                    // added to the stack.
                    handled = tryHandleLayer(payload);
                }
                catch (Exception ex)
                {
                    // A throwing handler is logged and treated as a rejection, so one failing
                    // layer does not abort the rest of the stack.
                    _logger.LogError(ex, "Layer handler failed for layer {LayerIndex}", layer);
                    handled = false;
                }

                if (!handled)
                    continue;

                // All layers share nx and ny, but each interpolation reports its own extent. The
                // header keeps the extent of the first accepted layer, and each layer keeps its
                // own.
                if (!haveRange)
                {
                    sampleNx = rawGrid.GetLength(0);
                    sampleNy = rawGrid.GetLength(1);
                    rangeMinX = r.MinX;
                    rangeMinY = r.MinY;
                    rangeMaxX = r.MaxX;
                    rangeMaxY = r.MaxY;
                    haveRange = true;
                }

                // Flatten walks x in the outer loop and y in the inner, so a node's index is x *
                // ny + y.
                layers.Add(new MeanResistivityGridLayer(
                    LayerIndex: layer,
                    CenterDepthMeters: layerCenterDepths[layer],
                    LogValues: MeanResistivityGridUtilities.Flatten(rawGrid),
                    MinX: r.MinX,
                    MinY: r.MinY,
                    MaxX: r.MaxX,
                    MaxY: r.MaxY));
            }

            // Layers whose variogram could not be fitted were interpolated with the fallback model.
            if (fallbackVariogramLayerCount > 0)
            {
                // The total is compared with all layers in the stack, not with the number of
                // accepted ones.
                _logger.LogInformation(
                    "Kriging could not fit a variogram for {FallbackLayerCount} of {LayerCount} layers of inversion run {InversionRunId} and used the manual exponential model for them",
                    fallbackVariogramLayerCount,
                    layersInStack,
                    request.InversionRunId);
            }

            // Reached when every layer was empty, all-NaN or rejected by the handler.
            if (!haveRange || layers.Count == 0)
            {
                return MeanResistivityGridUtilities.CreateEmptyPayload();
            }

            // LayerCenters covers every layer index, including rejected ones, so it stays
            // indexable by LayerIndex. A null parametersJson is stored as an empty string.
            return new MeanResistivityGridPayload(
                Nx: sampleNx,
                Ny: sampleNy,
                MinX: rangeMinX,
                MinY: rangeMinY,
                MaxX: rangeMaxX,
                MaxY: rangeMaxY,
                Epsg: primaryEpsg,
                ResolutionMeters: request.GridResolutionMeters,
                Method: request.Method.ToString(),
                ParametersJson: parametersJson ?? string.Empty,
                LayerCenters: layerCenterDepths,
                Layers: layers);
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns a display-log10 grid. Non-positive or non-finite values become NaN.
    /// </summary>
    private static double[,] ConvertToDisplayLogGrid(double[,] grid)
    {
        // Values map to log10, so 100 becomes 2. Zero, negative, NaN and infinite values become
        // NaN and drop out of TryGetGridRange and the display.
        int nx = grid.GetLength(0);
        int ny = grid.GetLength(1);

        var display = new double[nx, ny];

        for (int x = 0; x < nx; x++)
        {
            for (int y = 0; y < ny; y++)
            {
                double value = grid[x, y];

                if (double.IsNaN(value) || !double.IsFinite(value) || value <= 0.0)
                {
                    display[x, y] = double.NaN;
                }
                else
                {
                    display[x, y] = Math.Log10(value);
                }
            }
        }

        // The result is a new array of the same shape; the interpolation grid is not modified.
        return display;
    }
}
