using TEMImage.Features.MeanResistivityMaps.Domain.Entities;

namespace TEMImage.Features.MeanResistivityMaps.Domain.Utilities;

/// <summary>
/// Static helper functions for grid operations including resolution calculation,
/// flattening, and value extraction.
/// </summary>
public static class MeanResistivityGridUtilities
{
    /// <summary>
    /// Default grid resolution when none can be computed from the data.
    /// </summary>
    private const int DefaultGridSize = 400;

    /// <summary>
    /// Computes the average center depth of each layer across the stations of a map.
    /// The bottom edge of one layer is the top edge of the next, so the center depth of layer
    /// <c>i</c> is the running sum of the previous thicknesses plus half of its own thickness.
    /// Layers that no station reaches keep <c>NaN</c>.
    /// </summary>
    /// <param name="models">Station models with positive center coordinates.</param>
    /// <param name="maxLayers">Number of layers the grid will carry.</param>
    public static double[] ComputeLayerCenterDepths(
        IReadOnlyList<MeanResistivityModel> models,
        int maxLayers)
    {
        var depthSum = new double[maxLayers];
        var stationCount = new int[maxLayers];

        foreach (var model in models)
        {
            // Stations with fewer thicknesses than maxLayers add nothing to the deeper layers, so
            // each layer is averaged only over the stations that reach it.
            int count = Math.Min(maxLayers, model.Thicknesses.Count);
            double top = 0.0;

            for (int layerIndex = 0; layerIndex < count; layerIndex++)
            {
                // A NaN or negative thickness counts as 0, so one bad value cannot poison the
                // running top depth of the layers below it.
                double thickness = SanitizeThickness(model.Thicknesses[layerIndex]);
                // Example: thicknesses 10 and 20 give centers 5 and 10 + 10 = 20.
                depthSum[layerIndex] += top + thickness / 2.0;
                stationCount[layerIndex]++;
                top += thickness;
            }
        }

        var centerDepths = new double[maxLayers];
        for (int layerIndex = 0; layerIndex < maxLayers; layerIndex++)
        {
            // No station reaches this layer, so there is no average; NaN marks it instead of a
            // false depth of 0.
            centerDepths[layerIndex] = stationCount[layerIndex] == 0
                ? double.NaN
                : depthSum[layerIndex] / stationCount[layerIndex];
        }

        return centerDepths;
    }

    /// <summary>
    /// Estimates the center depth of the last, half-space layer. It is placed mid-way into the
    /// next interface step. Returns <c>NaN</c> when no center depth above is available or the
    /// center depths above are not consistent.
    /// </summary>
    /// <param name="centerDepthsAbove">Center depths of all layers above the half-space.</param>
    public static double EstimateHalfSpaceCenterDepth(IReadOnlyList<double> centerDepthsAbove)
    {
        if (centerDepthsAbove.Count == 0)
            return double.NaN;

        double bottomEdge = 0.0;
        double lastStep = 0.0;

        // Each center sits half a layer below the top edge, so the layer is twice the gap.
        // Example: centers 5 and 20 give steps 10 and 20, edges 10 and 30, and a half-space center
        // of 30 + 10 = 40.
        foreach (double centerDepth in centerDepthsAbove)
        {
            lastStep = 2.0 * (centerDepth - bottomEdge);
            // A center above the previous bottom edge means the depths are not ordered; small
            // negatives within 1e-6 are treated as rounding and clamped to 0.
            if (!double.IsFinite(lastStep) || lastStep < -1e-6)
                return double.NaN;

            lastStep = Math.Max(0.0, lastStep);
            bottomEdge += lastStep;
        }

        // The half-space has no thickness of its own, so the last step above stands in for it.
        return bottomEdge + lastStep / 2.0;
    }

    /// <summary>
    /// Returns a non-negative finite thickness. NaN and infinite values become 0.
    /// </summary>
    public static double SanitizeThickness(double value)
    {
        // NaN fails every comparison, so Math.Max alone cannot be relied on to filter it out.
        if (double.IsNaN(value) || double.IsInfinity(value))
            return 0.0;

        return Math.Max(0.0, value);
    }

    /// <summary>
    /// Estimates raster dimensions from the given grid resolution request and model bounds.
    /// Falls back to 400×400 when the data range is unavailable.
    /// </summary>
    /// <param name="desiredResM">Desired resolution in meters.</param>
    /// <param name="models">Station models providing spatial bounds.</param>
    /// <param name="searchRadiusMeters">Search radius to expand the bounding box.</param>
    /// <param name="nx">Computed grid width.</param>
    /// <param name="ny">Computed grid height.</param>
    public static void ComputeGridSizeFromResolution(
        double desiredResM,
        IEnumerable<MeanResistivityModel> models,
        double searchRadiusMeters,
        out int nx,
        out int ny)
    {
        nx = ny = DefaultGridSize;

        try
        {
            if (desiredResM <= 0)
                return;

            // Avoids enumerating a lazy sequence once for each of the four Min/Max calls.
            var list = models as IList<MeanResistivityModel> ?? models.ToList();
            if (list.Count == 0)
                return;

            double minX = list.Min(m => m.UtmX);
            double maxX = list.Max(m => m.UtmX);
            double minY = list.Min(m => m.UtmY);
            double maxY = list.Max(m => m.UtmY);

            // The search radius pads both sides of the station extent so that cells near the edge
            // stations still have neighbors.
            double addRadius = Math.Max(1.0, searchRadiusMeters);
            double rx = Math.Max(1.0, (maxX - minX) + 2.0 * addRadius);
            double ry = Math.Max(1.0, (maxY - minY) + 2.0 * addRadius);

            // A survey along one line has almost no Y extent; a floor of 8 cells or 20 m gives the
            // map some height.
            double minYSpanMeters = Math.Max(8.0 * desiredResM, 20.0);
            if (ry < minYSpanMeters)
                ry = minYSpanMeters;

            int computedNx = (int)Math.Ceiling(rx / desiredResM);
            int computedNy = (int)Math.Ceiling(ry / desiredResM);

            // One extra node so that both edges of the span are covered. Example: 1000 m at 10 m
            // gives 100 + 1 = 101 nodes.
            nx = Math.Max(2, computedNx + 1);
            ny = Math.Max(2, computedNy + 1);

            // Applied after the +1, so ny is always at least 24, even when the span would give
            // fewer.
            int minimumLayerRows = 24;
            if (ny < minimumLayerRows)
                ny = minimumLayerRows;
        }
        catch
        {
            // An overflow or a failing enumeration leaves the default size instead of passing the
            // error up.
            nx = ny = DefaultGridSize;
        }
    }

    /// <summary>
    /// Scans a grid and returns the min/max of non-NaN values.
    /// Returns false if no valid values were found, in which case <paramref name="min"/> and
    /// <paramref name="max"/> are set to 0.
    /// </summary>
    /// <param name="grid">The 2D grid to scan.</param>
    /// <param name="min">Minimum valid value; 0 if none found.</param>
    /// <param name="max">Maximum valid value; 0 if none found.</param>
    public static bool TryGetGridRange(double[,] grid, out double min, out double max)
    {
        min = double.MaxValue;
        max = double.MinValue;

        for (int x = 0; x < grid.GetLength(0); x++)
        {
            for (int y = 0; y < grid.GetLength(1); y++)
            {
                double v = grid[x, y];
                if (double.IsNaN(v))
                    continue;
                if (v < min) min = v;
                if (v > max) max = v;
            }
        }

        // min keeps its start value only when every cell was NaN.
        if (min == double.MaxValue)
        {
            min = max = 0.0;
            return false;
        }

        // A flat layer gets a tiny spread so that a later scaling by (max - min) never divides by
        // zero.
        if (max <= min)
            max = min + 1e-6;

        return true;
    }

    /// <summary>
    /// Flattens a 2D grid into a row-major 1D array.
    /// </summary>
    /// <param name="grid">The grid to flatten.</param>
    public static double[] Flatten(double[,] grid)
    {
        int nx = grid.GetLength(0);
        int ny = grid.GetLength(1);
        var arr = new double[nx * ny];
        int k = 0;
        // The x index is the outer loop, so k = x * ny + y; Unflatten must use the same order to
        // restore the grid.
        for (int x = 0; x < nx; x++)
            for (int y = 0; y < ny; y++)
                arr[k++] = grid[x, y];
        return arr;
    }

    /// <summary>
    /// Creates a 2D grid from a flat row-major array.
    /// </summary>
    /// <param name="values">Flat array of grid values.</param>
    /// <param name="nx">Grid width.</param>
    /// <param name="ny">Grid height.</param>
    public static double[,] Unflatten(double[] values, int nx, int ny)
    {
        var grid = new double[nx, ny];
        int k = 0;
        for (int x = 0; x < nx; x++)
        {
            for (int y = 0; y < ny; y++)
            {
                // A short array leaves its last cells NaN instead of throwing; extra values are
                // ignored.
                grid[x, y] = k < values.Length ? values[k++] : double.NaN;
            }
        }
        return grid;
    }

    /// <summary>
    /// Creates an empty payload with zero dimensions and no layers.
    /// </summary>
    public static MeanResistivityGridPayload CreateEmptyPayload()
    {
        return new MeanResistivityGridPayload(
            Nx: 0,
            Ny: 0,
            MinX: 0, MinY: 0, MaxX: 0, MaxY: 0,
            Epsg: 0,
            ResolutionMeters: 0,
            Method: string.Empty,
            ParametersJson: string.Empty,
            LayerCenters: Array.Empty<double>(),
            Layers: Array.Empty<MeanResistivityGridLayer>());
    }
}
