/*
 * Builds a grid of resistivity for one model layer from scattered per-location inversion models,
 * using either inverse distance weighting or ordinary kriging. Both public drivers follow the same
 * path. CollectSamples filters the models and yields one (x, y, value) point per usable model, in
 * log10 when useLog is set. The driver then pads the point extent, sizes the grid and runs the
 * interpolator. Finally ConvertGridFromLogToLinear turns log results back to resistivity, and
 * CountFilledCells feeds the log line. Cells without enough neighbors stay NaN, and an empty 0x0
 * grid with zero bounds comes back when no sample survives filtering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TEMImager.Services;

namespace TEMImager.DataProcessing
{
    public static class NFInterpolation
    {
    /// <summary>
    /// Number of layers below the layer that contains the DOI that IsLayerWithinDoi still accepts;
    /// with 1, the DOI layer and the one beneath it are kept.
    /// </summary>
    private const int ExtraLayersBelowDoi = 1;

        public enum VariogramFn { Exponential, Spherical, Linear, Gaussian }

        /// <summary>
        /// Per-call diagnostics filled by CollectSamples and read only for logging. Each rejected
        /// model increments the counter of the first check it fails. The Raw extent covers every
        /// model with finite coordinates, including ones rejected later. It starts inverted at plus
        /// and minus infinity, so it stays inverted when no model has coordinates.
        /// </summary>
        private sealed class SampleStats
        {
            public int TotalModels;
            public int NullModels;
            public int MissingResArray;
            public int InsufficientLayers;
            public int DoiFiltered;
            public int InvalidResValue;
            public int ModelsWithCoords;
            public int ModelsMissingCoords;
            public double RawMinX = double.PositiveInfinity;
            public double RawMaxX = double.NegativeInfinity;
            public double RawMinY = double.PositiveInfinity;
            public double RawMaxY = double.NegativeInfinity;
        }

        // Simple IDW driver: searches within radius, power-decay weights, minPoints & radius filters.
        public static (double[,] grid,
                       double gridMinX, double gridMinY,
                       double gridMaxX, double gridMaxY)
        BuildResistivityGrid_IDW(
            List<InversionModel> models,
            int layerIndex,
            int nx = 400, int ny = 400,
            double power = 2.0,
            double searchRadiusMeters = 30.0,
            int minNeighbors = 1,
            double desiredResMeters = 0.0,
            bool useLog = true)
        {
            // The returned min and max describe only accepted samples, unlike the raw extent in
            // stats.
            var samples = CollectSamples(models,
                                         layerIndex,
                                         useLog,
                                         out var stats,
                                         out double minX,
                                         out double maxX,
                                         out double minY,
                                         out double maxY);
            // Callers must detect this case by the 0x0 grid size, since the zero bounds are also
            // valid coordinates.
            if (samples.Count == 0)
            {
                Console.WriteLine(
                    $"[NF-IDW] Layer {layerIndex}: usable models = 0 out of {stats.TotalModels}. " +
                    $"Skipped -> null:{stats.NullModels}, missingRes:{stats.MissingResArray}, tooShallow:{stats.InsufficientLayers}, " +
                    $"DOI:{stats.DoiFiltered}, invalidRho:{stats.InvalidResValue}, missingCoords:{stats.ModelsMissingCoords}.");
                return (new double[0, 0], 0, 0, 0, 0);
            }

            // The inverted-extent check keeps the infinite initial values out of the log when no
            // model had usable coordinates.
            if (stats.ModelsWithCoords > 0 && stats.RawMinX <= stats.RawMaxX && stats.RawMinY <= stats.RawMaxY)
            {
                Console.WriteLine(
                    $"[NF-IDW] Layer {layerIndex}: input UTM extent X[{stats.RawMinX:F2}, {stats.RawMaxX:F2}] " +
                    $"range={stats.RawMaxX - stats.RawMinX:F2} m, Y[{stats.RawMinY:F2}, {stats.RawMaxY:F2}] " +
                    $"range={stats.RawMaxY - stats.RawMinY:F2} m from {stats.ModelsWithCoords} models.");
            }

            // Padding by the search radius lets cells within reach of the outermost samples fall
            // inside the grid. The 1 m floor gives a nonzero extent even for a single sample or a
            // zero radius. Example: X samples 1000..1200 with radius 30 give 970..1230.
            double pad = Math.Max(1.0, searchRadiusMeters);
            double gridMinX = minX - pad;
            double gridMaxX = maxX + pad;
            double gridMinY = minY - pad;
            double gridMaxY = maxY + pad;

            Console.WriteLine(
                $"[NF-IDW] Layer {layerIndex}: filtered point extent -> X[{minX:F2}, {maxX:F2}] " +
                $"range={maxX - minX:F2} m, Y[{minY:F2}, {maxY:F2}] range={maxY - minY:F2} m across {samples.Count} usable models.");
            Console.WriteLine(
                $"[NF-IDW] Layer {layerIndex}: filtered extent (pad {pad:F2} m) -> " +
                $"X[{gridMinX:F2}, {gridMaxX:F2}] range={gridMaxX - gridMinX:F2} m, " +
                $"Y[{gridMinY:F2}, {gridMaxY:F2}] range={gridMaxY - gridMinY:F2} m. " +
                $"Requested grid {nx}x{ny}, res={desiredResMeters:F2} m.");

            // If caller supplies a desired resolution, snap extent to an integer lattice aligned to Earth.
            if (desiredResMeters > 0.0 && nx >= 2 && ny >= 2)
            {
                // nx and ny stay fixed here, so the snapped extent follows nx times the cell size,
                // not the data. It can crop or overshoot the padded data extent.
                double cellSize = desiredResMeters;
                double spanX = (nx - 1) * cellSize;
                double spanY = (ny - 1) * cellSize;
                double centerX = 0.5 * (gridMinX + gridMaxX);
                double centerY = 0.5 * (gridMinY + gridMaxY);

                double desiredMinX = centerX - 0.5 * spanX - 0.5 * cellSize;
                double desiredMinY = centerY - 0.5 * spanY - 0.5 * cellSize;

                // Example: center 1100, nx 3, cell 10 gives span 20 and desiredMin 1085. Flooring
                // 1085/10 gives 1080, so the first center is 1085 and the last is 1105. Centers
                // always sit at odd multiples of half a cell.
                double snappedMinCenterX = Math.Floor(desiredMinX / cellSize) * cellSize;
                double snappedMinCenterY = Math.Floor(desiredMinY / cellSize) * cellSize;

                double snappedFirstCenterX = snappedMinCenterX + 0.5 * cellSize;
                double snappedFirstCenterY = snappedMinCenterY + 0.5 * cellSize;

                gridMinX = snappedFirstCenterX;
                gridMinY = snappedFirstCenterY;
                gridMaxX = gridMinX + (nx - 1) * cellSize;
                gridMaxY = gridMinY + (ny - 1) * cellSize;

                Console.WriteLine(
                    $"[NF-IDW] Layer {layerIndex}: snapped to {cellSize:F2} m grid ({nx}x{ny}) -> " +
                    $"X[{gridMinX:F2}, {gridMaxX:F2}], Y[{gridMinY:F2}, {gridMaxY:F2}].");
            }

            // With a desired resolution that resolution is used directly. Otherwise the spacing
            // between first and last cell center is used. A single cell falls back to the pad so
            // the step is never zero.
            double cellSizeX = (nx > 1)
                ? (desiredResMeters > 0.0 ? desiredResMeters : (gridMaxX - gridMinX) / (nx - 1))
                : Math.Max(1.0, pad);
            double cellSizeY = (ny > 1)
                ? (desiredResMeters > 0.0 ? desiredResMeters : (gridMaxY - gridMinY) / (ny - 1))
                : Math.Max(1.0, pad);
            // IdwGrid treats its bounds as cell edges and places centers at min plus (i+0.5)
            // steps. Its step works out to nx times cellSizeX divided by nx, which is cellSizeX,
            // so its centers land exactly at gridMinX + i*cellSizeX. Example: gridMinX 970, cell
            // 10 gives domainMinX 965 and first center 970.
            double domainMinX = gridMinX - 0.5 * cellSizeX;
            double domainMaxX = gridMinX + cellSizeX * (nx - 1) + 0.5 * cellSizeX;
            double domainMinY = gridMinY - 0.5 * cellSizeY;
            double domainMaxY = gridMinY + cellSizeY * (ny - 1) + 0.5 * cellSizeY;

            // IdwGrid takes three parallel arrays, so the tuples are split by index.
            var xs = new double[samples.Count];
            var ys = new double[samples.Count];
            var zs = new double[samples.Count];
            for (int i = 0; i < samples.Count; i++)
            {
                xs[i] = samples[i].x;
                ys[i] = samples[i].y;
                zs[i] = samples[i].r;
            }

            // A non-positive radius removes the distance limit, so every sample contributes to
            // every cell.
            double radius = searchRadiusMeters > 0.0 ? searchRadiusMeters : double.PositiveInfinity;

            // The result is indexed grid[x, y]. A cell is NaN when fewer than minPoints samples
            // lie within the radius. minPoints is raised to at least 1 so a cell with no neighbors
            // is never filled.
            var grid = InverseDistanceWeighting.IdwGrid(
                xs, ys, zs,
                domainMinX, domainMaxX, nx,
                domainMinY, domainMaxY, ny,
                power: power,
                radius: radius,
                minPoints: Math.Max(1, minNeighbors));

            // Interpolating log10 values and raising 10 to the result gives a weighted geometric
            // mean in linear terms. NaN cells are left as they are.
            if (useLog)
                ConvertGridFromLogToLinear(grid);

            int filledCells = CountFilledCells(grid);
            // Used only for the log line; filled plus NaN always equals nx*ny because the grid is
            // nx by ny.
            int totalCells = nx * ny;
            int nanCells = totalCells - filledCells;

            Console.WriteLine(
                $"[NF-IDW] Layer {layerIndex}: totalCells={totalCells}, filled={filledCells}, " +
                $"nanCells={nanCells}, searchRadius={searchRadiusMeters:F2} m, power={power:F2}, " +
                $"minNeighbors={minNeighbors}, solveDomain={(useLog ? "log10" : "linear")}, outputDomain=linear.");

            return (grid, gridMinX, gridMinY, gridMaxX, gridMaxY);
        }

        // Ordinary kriging driver: variogram fit with fallback. Designed to show holes cleanly.
        public static (double[,] grid,
                       double gridMinX, double gridMinY,
                       double gridMaxX, double gridMaxY)
        BuildResistivityGrid_Kriging(
            List<InversionModel> models,
            int layerIndex,
            int nx = 400, int ny = 400,
            double uiRange = 60.0,
            int kMax = 48,
            int minNeighbors = 1,
            double desiredResMeters = 0.0,
            bool useLog = true,
            double searchRadiusMeters = 0.0)
        {
            var sampleData = CollectSamples(models,
                                            layerIndex,
                                            useLog,
                                            out var stats,
                                            out double minX,
                                            out double maxX,
                                            out double minY,
                                            out double maxY);

            if (sampleData.Count == 0)
            {
                Console.WriteLine(
                    $"[NF-Kriging] Layer {layerIndex}: usable models = 0 out of {stats.TotalModels}. " +
                    $"Skipped -> null:{stats.NullModels}, missingRes:{stats.MissingResArray}, tooShallow:{stats.InsufficientLayers}, " +
                    $"DOI:{stats.DoiFiltered}, invalidRho:{stats.InvalidResValue}, missingCoords:{stats.ModelsMissingCoords}.");
                return (new double[0, 0], 0, 0, 0, 0);
            }

            if (stats.ModelsWithCoords > 0 && stats.RawMinX <= stats.RawMaxX && stats.RawMinY <= stats.RawMaxY)
            {
                Console.WriteLine(
                    $"[NF-Kriging] Layer {layerIndex}: input UTM extent X[{stats.RawMinX:F2}, {stats.RawMaxX:F2}] " +
                    $"range={stats.RawMaxX - stats.RawMinX:F2} m, Y[{stats.RawMinY:F2}, {stats.RawMaxY:F2}] " +
                    $"range={stats.RawMaxY - stats.RawMinY:F2} m from {stats.ModelsWithCoords} models.");
            }

            // An explicit positive radius wins; otherwise the UI range is used, with a 1 m floor.
            double searchRadius = searchRadiusMeters > 0.0 ? searchRadiusMeters : Math.Max(1.0, uiRange);
            double pad = Math.Max(1.0, searchRadius);
            // Bounds are rounded to whole meters and passed to OrdinaryKriging2D.Grid as they are,
            // without the half-cell edge conversion used on the IDW path.
            double gridMinX = Math.Round(minX - pad);
            double gridMaxX = Math.Round(maxX + pad);
            double gridMinY = Math.Round(minY - pad);
            double gridMaxY = Math.Round(maxY + pad);

            Console.WriteLine(
                $"[NF-Kriging] Layer {layerIndex}: filtered point extent -> X[{minX:F2}, {maxX:F2}] " +
                $"range={maxX - minX:F2} m, Y[{minY:F2}, {maxY:F2}] range={maxY - minY:F2} m across {sampleData.Count} usable models.");

            // With a desired resolution, derive the max extents from the min extents and the cell size
            if (desiredResMeters > 0.0 && nx >= 2 && ny >= 2)
            {
                // Only the max bounds move, so the spacing is exactly the desired resolution, and
                // the extent depends on nx rather than on the data. Example: gridMinX 970, nx 400,
                // res 1 gives gridMaxX 1369.
                double cellSize = desiredResMeters;
                gridMaxX = gridMinX + (nx - 1) * cellSize;
                gridMaxY = gridMinY + (ny - 1) * cellSize;
            }

            var samples = new List<OrdinaryKriging2D.Sample>(sampleData.Count);
            foreach (var (x, y, r) in sampleData)
                samples.Add(new OrdinaryKriging2D.Sample(x, y, r));

            OrdinaryKriging2D.VariogramModel model;
            bool modelFallback = false;

            // Variogram fitting uses lags up to 1.5 times the search radius, since kriging draws
            // on neighbors within that radius. The 1e-6 floor keeps the limit positive.
            double maxFitDistance = Math.Max(searchRadius * 1.5, 1e-6);
            // Computed before the fit so the fallback model can use it if fitting throws.
            double partialSill = EstimatePartialSill(samples);

            try
            {
                // Any exception from building or fitting the experimental variogram sends control
                // to the manual exponential model instead of failing the layer.
                var exp = OrdinaryKriging2D.ComputeExperimentalVariogram(samples, 20, maxDistance: maxFitDistance);
                model = OrdinaryKriging2D.FitVariogram(
                    exp,
                    type: OrdinaryKriging2D.VariogramModelType.Exponential,
                    priority: 3,
                    anchorCeil: 0.0);
                Console.WriteLine(
                    $"[NF-Kriging] Layer {layerIndex}: fitted exponential variogram " +
                    $"nugget={model.Nugget:F6}, partialSill={model.PartialSill:F6}, " +
                    $"totalSill={model.SillTotal:F6}, range={model.Range:F2} m, " +
                    $"maxDistance={maxFitDistance:F2} m.");
            }
            catch (Exception ex)
            {
                // Recorded so the final log line reports whether the fitted or manual model was
                // used.
                modelFallback = true;
                model = BuildManualVariogramModel(uiRange, partialSill);
                Console.WriteLine(
                    $"[NF-Kriging] Layer {layerIndex}: variogram fit failed ({ex.Message}). " +
                    $"Falling back to manual exponential model nugget={model.Nugget:F6}, partialSill={model.PartialSill:F6}, " +
                    $"range={model.Range:F2} m.");
            }

            // The upper limit is clamped into the range from max(1, minNeighbors) to 512, so it
            // never falls below the minimum. Example: kMax 0 with minNeighbors 5 gives 5; kMax
            // 1000 gives 512.
            var opts = new OrdinaryKriging2D.KrigingOptions
            {
                // Use search radius to determine which samples a cell is allowed to draw from.
                // Keep kMax only as a maximum cap; cells without sufficient neighbors remain NaN.
                SearchRadius = searchRadius,
                MaxNeighbors = Math.Clamp(kMax, Math.Max(1, minNeighbors), 512),
                MinNeighbors = Math.Max(1, minNeighbors)
            };

            // The second output of Grid is discarded; only the value grid is used.
            var grid = OrdinaryKriging2D.Grid(samples, model,
                                              gridMinX, gridMaxX, nx,
                                              gridMinY, gridMaxY, ny,
                                              out _,
                                              opts);
            if (useLog)
                ConvertGridFromLogToLinear(grid);

            int filledCells = CountFilledCells(grid);
            int totalCells = nx * ny;
            int nanCells = totalCells - filledCells;

            Console.WriteLine(
                $"[NF-Kriging] Layer {layerIndex}: samples={samples.Count}, totalCells={totalCells}, filled={filledCells}, " +
                $"nanCells={nanCells}, searchRadius={searchRadius:F2} m, minNeighbors={opts.MinNeighbors}, " +
                $"maxNeighbors={opts.MaxNeighbors}, solveDomain={(useLog ? "log10" : "linear")}, outputDomain=linear, fittedModel={!modelFallback}.");

            return (grid, gridMinX, gridMinY, gridMaxX, gridMaxY);
        }

        /// <summary>
        /// Checks run in a fixed order: null model, non-finite coordinates, missing resistivity
        /// array, layer beyond the array, layer below the DOI, then a non-finite or non-positive
        /// value. Requiring rho &gt; 0 keeps Log10 defined. The out bounds cover accepted samples
        /// only and are all zero when none are accepted.
        /// </summary>
        private static List<(double x, double y, double r)> CollectSamples(List<InversionModel> models,
                                                                           int layerIndex,
                                                                           bool useLog,
                                                                           out SampleStats stats,
                                                                           out double minX,
                                                                           out double maxX,
                                                                           out double minY,
                                                                           out double maxY)
        {
            // A null list counts as zero models and yields an empty sample list.
            stats = new SampleStats { TotalModels = models?.Count ?? 0 };

            double xMin = double.PositiveInfinity;
            double xMax = double.NegativeInfinity;
            double yMin = double.PositiveInfinity;
            double yMax = double.NegativeInfinity;

            var samples = new List<(double x, double y, double r)>(stats.TotalModels);

            if (models != null)
            {
                foreach (var model in models)
                {
                    if (model == null)
                    {
                        stats.NullModels++;
                        continue;
                    }

                    // Coordinates are checked first, so the raw extent also includes models that
                    // later fail a resistivity or DOI check.
                    if (!double.IsNaN(model.UTMx) && !double.IsInfinity(model.UTMx) &&
                        !double.IsNaN(model.UTMy) && !double.IsInfinity(model.UTMy))
                    {
                        stats.ModelsWithCoords++;
                        stats.RawMinX = Math.Min(stats.RawMinX, model.UTMx);
                        stats.RawMaxX = Math.Max(stats.RawMaxX, model.UTMx);
                        stats.RawMinY = Math.Min(stats.RawMinY, model.UTMy);
                        stats.RawMaxY = Math.Max(stats.RawMaxY, model.UTMy);
                    }
                    else
                    {
                        stats.ModelsMissingCoords++;
                        continue;
                    }

                    if (model.Resistivity == null)
                    {
                        stats.MissingResArray++;
                        continue;
                    }

                    // A layer index at or past the array end counts as too shallow.
                    if (model.Resistivity.Length <= layerIndex)
                    {
                        stats.InsufficientLayers++;
                        continue;
                    }

                    if (!IsLayerWithinDoi(model, layerIndex))
                    {
                        stats.DoiFiltered++;
                        continue;
                    }

                    double rho = model.Resistivity[layerIndex];
                    if (double.IsNaN(rho) || double.IsInfinity(rho) || rho <= 0.0)
                    {
                        stats.InvalidResValue++;
                        continue;
                    }

                    // The stored value is log10 or linear by useLog, and the drivers
                    // back-transform the grid with the same flag.
                    double rval = useLog ? Math.Log10(rho) : rho;
                    // Coordinates of accepted samples were checked for finiteness above.
                    samples.Add((model.UTMx, model.UTMy, rval));

                    if (model.UTMx < xMin) xMin = model.UTMx;
                    if (model.UTMx > xMax) xMax = model.UTMx;
                    if (model.UTMy < yMin) yMin = model.UTMy;
                    if (model.UTMy > yMax) yMax = model.UTMy;
                }
            }

            // Without samples the running bounds are still infinite, so zeros are reported
            // instead.
            if (samples.Count == 0)
            {
                minX = maxX = minY = maxY = 0.0;
            }
            else
            {
                minX = xMin;
                maxX = xMax;
                minY = yMin;
                maxY = yMax;
            }

            return samples;
        }

        /// <summary>
        /// True keeps the layer. A missing, non-positive or non-finite DOI keeps every layer.
        /// Without thicknesses, only layers 0 through ExtraLayersBelowDoi are kept. Otherwise layer
        /// bottoms are summed until one reaches the DOI. Example: thicknesses 5, 10, 20 and DOI 12
        /// give bottoms 5 and 15, so the DOI layer is 1 and layers 0 to 2 are kept. A DOI deeper
        /// than all listed layers keeps everything.
        /// </summary>
        private static bool IsLayerWithinDoi(InversionModel model, int layerIndex)
        {
            // Non-finite or negative thicknesses count as zero, so one bad entry cannot move later
            // layer bottoms upward or poison the running sum.
            double SanitizeThickness(double value)
            {
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    return 0.0;
                }
                return Math.Max(0.0, value);
            }

            if (model == null)
            {
                return false;
            }

            double? doiNullable = model.DOI;
            if (!doiNullable.HasValue || doiNullable.Value <= 0.0)
            {
                return true;
            }

            double doi = doiNullable.Value;
            // A NaN DOI passes the non-positive test because comparisons with NaN are false, so it
            // is caught here instead.
            if (double.IsNaN(doi) || double.IsInfinity(doi))
            {
                return true;
            }

            double[]? thickness = model.Thickness;
            if (thickness == null || thickness.Length == 0)
            {
                // Without thicknesses the DOI layer cannot be located, so only the top layers
                // within the allowance are kept.
                return layerIndex <= ExtraLayersBelowDoi;
            }

            double cumulativeDepth = 0.0;
            int doiLayerIndex = -1;
            for (int i = 0; i < thickness.Length; i++)
            {
                double sanitized = SanitizeThickness(thickness[i]);
                double bottomDepth = cumulativeDepth + sanitized;

                if (doi <= bottomDepth)
                {
                    doiLayerIndex = i;
                    break;
                }

                cumulativeDepth = bottomDepth;
            }

            if (doiLayerIndex < 0)
            {
                return true;
            }

            int maxAllowedLayer = doiLayerIndex + ExtraLayersBelowDoi;
            return layerIndex <= maxAllowedLayer;
        }

        /// <summary>
        /// Loops run over both dimensions by GetLength, so the method works on either grid layout.
        /// </summary>
        private static void ConvertGridFromLogToLinear(double[,] grid)
        {
            for (int j = 0; j < grid.GetLength(1); j++)
            {
                for (int i = 0; i < grid.GetLength(0); i++)
                {
                    double v = grid[i, j];
                    if (!double.IsNaN(v))
                        grid[i, j] = Math.Pow(10.0, v);
                }
            }
        }

        /// <summary>
        /// Cells counted as filled are those that are not NaN, so infinities from the
        /// back-transform would also count.
        /// </summary>
        private static int CountFilledCells(double[,] grid)
        {
            int filled = 0;
            for (int j = 0; j < grid.GetLength(1); j++)
            {
                for (int i = 0; i < grid.GetLength(0); i++)
                {
                    if (!double.IsNaN(grid[i, j])) filled++;
                }
            }
            return filled;
        }

        /// <summary>
        /// Returns the population variance (divided by n) of the sample Z values, in whatever
        /// domain they were collected. Example: Z values 1, 2 and 3 give mean 2 and variance 2/3.
        /// The 1e-6 floor keeps identical samples from producing a zero sill.
        /// </summary>
        private static double EstimatePartialSill(IReadOnlyList<OrdinaryKriging2D.Sample> samples)
        {
            if (samples == null || samples.Count == 0)
                return 1.0;

            double mean = samples.Average(sample => sample.Z);
            double variance = samples.Sum(sample =>
            {
                double diff = sample.Z - mean;
                return diff * diff;
            }) / Math.Max(1, samples.Count);

            return Math.Max(1e-6, variance);
        }

        /// <summary>
        /// The nugget is zero, and uiRange is divided by 3 before use as the exponential range
        /// parameter, so 60 gives 20. The floors keep both range and sill strictly positive when
        /// the inputs are zero.
        /// </summary>
        private static OrdinaryKriging2D.VariogramModel BuildManualVariogramModel(double uiRange, double partialSill)
        {
            const double manualNugget = 0.0;
            double effectiveRange = Math.Max(1e-6, uiRange / 3.0);
            return new OrdinaryKriging2D.VariogramModel(OrdinaryKriging2D.VariogramModelType.Exponential,
                                                         manualNugget,
                                                         Math.Max(1e-12, partialSill),
                                                         effectiveRange);
        }
    }
}
