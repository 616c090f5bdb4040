/*
 * Turns a list of 1D resistivity models into a 2D grid for one depth slice, by Inverse Distance
 * Weighting or by Ordinary Kriging. Both public builders first call CollectSamples, which drops
 * unusable models, returns (easting, northing, value) points with values in log10 by default, and
 * reports the bounds of the kept points. Each builder then pads those bounds, sizes the grid from
 * nx/ny and the optional resolution, and runs its interpolator. It then raises filled cells back
 * from log10 and counts them for the debug log. The kriging path fits an experimental variogram
 * and, if fitting throws, falls back to a manual one and flags that in the result. The only
 * instance state is the logger, so calls do not affect each other.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Domain.Interpolation;
using TEMImage.Features.MeanResistivityMaps.Domain.Utilities;

namespace TEMImage.Features.MeanResistivityMaps.Domain.UseCases;

/// <summary>
/// Builds spatial grids for depth slices from collections of 1D inversion models.
/// Supports Inverse Distance Weighting (IDW) and Ordinary Kriging.
/// </summary>
public sealed class ResistivityInterpolationUseCase : IResistivityInterpolationUseCase
{
    private const double DefaultKrigingSearchRadiusMeters = 50.0;

    /// <summary>
    /// Extra mesh layers allowed below the layer that contains the Depth of Investigation (DOI).
    /// Every depth slice deeper than that is filtered out of the mean resistivity maps.
    /// </summary>
    private const int ExtraLayersBelowDoi = 1;

    /// <summary>
    /// Only instance field; used solely for debug and trace diagnostics by both builders.
    /// </summary>
    private readonly ILogger<ResistivityInterpolationUseCase> _logger;

    public ResistivityInterpolationUseCase(ILogger<ResistivityInterpolationUseCase> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Interpolates inverted resistivity models to a 2D grid using Inverse Distance Weighting.
    /// Values are interpolated in log10 space by default, and grid nodes without neighbors remain NaN.
    /// </summary>
    public InterpolationResult BuildGridIdw(
        List<MeanResistivityModel> models,
        int layerIndex,
        int nx = 400,
        int ny = 400,
        double power = 2.0,
        double searchRadiusMeters = 30.0,
        int minNeighbors = 1,
        double desiredResMeters = 0.0,
        bool useLog = true)
    {
        // minX/maxX/minY/maxY cover only the points that survived every filter, not every model
        // that had coordinates; stats keeps the wider raw extent for logging.
        var usable = CollectSamples(models, layerIndex, useLog, out var stats, out var minX, out var maxX, out var minY, out var maxY);

        if (usable.Count == 0)
        {
            _logger.LogDebug(
                "IDW layer {LayerIndex} skipped: 0 of {TotalModels} models usable (null {NullModels}, no resistivities {MissingResArray}, too few layers {InsufficientLayers}, below DOI {DoiFiltered}, invalid resistivity {InvalidResValue}, no coordinates {ModelsMissingCoords})",
                layerIndex,
                stats.TotalModels,
                stats.NullModels,
                stats.MissingResArray,
                stats.InsufficientLayers,
                stats.DoiFiltered,
                stats.InvalidResValue,
                stats.ModelsMissingCoords);
            // An empty 0x0 grid with zero bounds signals "nothing to draw", so callers must check
            // the grid size before indexing it.
            return new InterpolationResult(new double[0, 0], 0, 0, 0, 0, false);
        }

        // Raw bounds stay at ±infinity when no model had coordinates, so this guard keeps infinite
        // values out of the trace message.
        if (stats.ModelsWithCoords > 0 && stats.RawMinX <= stats.RawMaxX && stats.RawMinY <= stats.RawMaxY)
        {
            _logger.LogTrace(
                "IDW layer {LayerIndex} input UTM extent X [{RawMinX:F2}, {RawMaxX:F2}], Y [{RawMinY:F2}, {RawMaxY:F2}] from {ModelsWithCoords} models",
                layerIndex,
                stats.RawMinX,
                stats.RawMaxX,
                stats.RawMinY,
                stats.RawMaxY,
                stats.ModelsWithCoords);
        }

        // Pad the computed bounding box by the search radius so samples near the edge still
        // contribute to the cells around them.
        double effectiveRadiusForPadding = Math.Max(1.0, searchRadiusMeters);
        // Example: searchRadiusMeters 30 and data minX 1000 gives padded_minX 970; a radius of 0
        // or less still pads by 1 m.
        double padded_minX = minX - effectiveRadiusForPadding;
        double padded_maxX = maxX + effectiveRadiusForPadding;
        double padded_minY = minY - effectiveRadiusForPadding;
        double padded_maxY = maxY + effectiveRadiusForPadding;

        _logger.LogTrace(
            "IDW layer {LayerIndex} point extent X [{DataMinX:F2}, {DataMaxX:F2}], Y [{DataMinY:F2}, {DataMaxY:F2}] across {PointCount} models, padded by {Pad:F2} m to X [{MinX:F2}, {MaxX:F2}], Y [{MinY:F2}, {MaxY:F2}]; requested grid {Nx}x{Ny} at {DesiredResMeters:F2} m",
            layerIndex,
            minX,
            maxX,
            minY,
            maxY,
            usable.Count,
            effectiveRadiusForPadding,
            padded_minX,
            padded_maxX,
            padded_minY,
            padded_maxY,
            nx,
            ny,
            desiredResMeters);

        // Snap the grid to multiples of the requested resolution around the padded center. This
        // keeps the bins stable across tweaks of other parameters while still giving the user
        // exactly the grid they asked for (same nx/ny/resolution carried into the computation).
        if (desiredResMeters > 0.0 && nx >= 2 && ny >= 2)
        {
            // Worked example: resolution 10, nx 5, padded X 970..1130 gives center 1050, span 40,
            // raw minimum 1050-20-5 = 1025, floored to 1020, so the first cell center is 1025 and
            // the last is 1065. The span is set by nx and the resolution, not by the data extent.
            double snapDx = desiredResMeters;
            double snapDy = desiredResMeters;
            double centerX = 0.5 * (padded_minX + padded_maxX);
            double centerY = 0.5 * (padded_minY + padded_maxY);
            double unsnappedSpanX = (nx - 1) * snapDx;
            double unsnappedSpanY = (ny - 1) * snapDy;
            double snapped_minX = centerX - 0.5 * unsnappedSpanX - 0.5 * snapDx;
            double snapped_minY = centerY - 0.5 * unsnappedSpanY - 0.5 * snapDy;
            // Flooring puts cell edges on multiples of the resolution, and the half-cell shift
            // below puts the centers at edge + res/2.
            snapped_minX = Math.Floor(snapped_minX / snapDx) * snapDx;
            double snapped_minYAligned = Math.Floor(snapped_minY / snapDy) * snapDy;
            double cellCenterX = snapped_minX + 0.5 * snapDx;
            double cellCenterY = snapped_minYAligned + 0.5 * snapDy;
            padded_minX = cellCenterX;
            padded_minY = cellCenterY;
            padded_maxX = padded_minX + (nx - 1) * snapDx;
            padded_maxY = padded_minY + (ny - 1) * snapDy;
            _logger.LogTrace(
                "IDW layer {LayerIndex} snapped to {ResDx:F2} m grid ({Nx}x{Ny}): X [{MinX:F2}, {MaxX:F2}], Y [{MinY:F2}, {MaxY:F2}]",
                layerIndex,
                snapDx,
                nx,
                ny,
                padded_minX,
                padded_maxX,
                padded_minY,
                padded_maxY);
        }

        // Uses the requested resolution when given, otherwise spreads nx centers over the padded
        // span (970..1130 with nx 5 gives 40 m). A single column falls back to the padding radius
        // so the half-cell extension below is not zero.
        var resX = nx > 1
            ? (desiredResMeters > 0.0 ? desiredResMeters : (padded_maxX - padded_minX) / (nx - 1))
            : Math.Max(1.0, effectiveRadiusForPadding);
        var resY = ny > 1
            ? (desiredResMeters > 0.0 ? desiredResMeters : (padded_maxY - padded_minY) / (ny - 1))
            : Math.Max(1.0, effectiveRadiusForPadding);

        // The interpolator receives bounds extended by half a resolution beyond the first and last
        // cell centers; the returned result keeps the cell-center bounds.
        var resultMinX = padded_minX - 0.5 * resX;
        // Built from padded_minX and resX rather than padded_maxX, so the edge bounds agree with
        // the spacing. Example: first center 1025, resX 10, nx 5 gives edges 1020 and 1070.
        var resultMaxX = padded_minX + resX * (nx - 1) + 0.5 * resX;
        var resultMinY = padded_minY - 0.5 * resY;
        var resultMaxY = padded_minY + resY * (ny - 1) + 0.5 * resY;

        // IdwGrid takes separate X, Y and value arrays, so the tuples are split into parallel
        // arrays with the same index.
        var pointX = new double[usable.Count];
        var pointY = new double[usable.Count];
        var pointZ = new double[usable.Count];
        for (var i = 0; i < usable.Count; i++)
        {
            pointX[i] = usable[i].X;
            pointY[i] = usable[i].Y;
            pointZ[i] = usable[i].Z;
        }

        // A radius of zero or less removes the distance cutoff, so every sample can weight every
        // cell; padding above still used at least 1 m.
        var effectiveSearchRadius = searchRadiusMeters > 0.0 ? searchRadiusMeters : double.PositiveInfinity;
        // The grid is indexed [i, j] with i along X (nx) and j along Y (ny), as the loops below
        // read it; minPoints is kept at 1 or more.
        var grid = InverseDistanceWeighting.IdwGrid(
            pointX,
            pointY,
            pointZ,
            resultMinX,
            resultMaxX,
            nx,
            resultMinY,
            resultMaxY,
            ny,
            power: power,
            radius: effectiveSearchRadius,
            minPoints: Math.Max(1, minNeighbors));

        var filledCells = 0;

        // Cells were interpolated in log10 space, so each filled cell is raised back to
        // resistivity (z = 2 becomes 100). NaN cells stay NaN and are not counted as filled.
        if (useLog)
        {
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    var z = grid[i, j];
                    if (!double.IsNaN(z))
                    {
                        grid[i, j] = Math.Pow(10.0, z);
                        filledCells++;
                    }
                }
            }
        }
        else
        {
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    if (!double.IsNaN(grid[i, j]))
                    {
                        filledCells++;
                    }
                }
            }
        }

        // totalCells and nanCells feed only the debug message below.
        var totalCells = nx * ny;
        var nanCells = totalCells - filledCells;
        _logger.LogDebug(
            "IDW layer {LayerIndex} grid built: {FilledCells} of {TotalCells} cells filled ({NanCells} empty), search radius {SearchRadiusMeters:F2} m, power {Power:F2}, min neighbors {MinNeighbors}",
            layerIndex,
            filledCells,
            totalCells,
            nanCells,
            searchRadiusMeters,
            power,
            minNeighbors);

        // Returns cell-center bounds, not the half-cell edges given to IdwGrid. The last flag is
        // false here; the kriging builder sets it when it used the manual variogram.
        return new InterpolationResult(grid, padded_minX, padded_minY, padded_maxX, padded_maxY, false);
    }

    /// <summary>
    /// Interpolates inverted resistivity models to a 2D grid using Ordinary Kriging.
    /// Values are interpolated in log10 space by default to match inversion conventions.
    /// </summary>
    public InterpolationResult BuildGridKriging(
        List<MeanResistivityModel> models,
        int layerIndex,
        int nx = 400,
        int ny = 400,
        double rangeMeters = 60.0,
        int maxNeighbors = 48,
        double sill = 1.0,
        double nugget = 0.02,
        double desiredResMeters = 0.0,
        bool useLog = true,
        VariogramFunction variogram = VariogramFunction.Exponential,
        double searchRadiusMeters = 0.0)
    {
        // Same filtering and log10 conversion as the IDW path, so both methods see identical
        // samples for a layer.
        var usable = CollectSamples(models, layerIndex, useLog, out var stats, out var minX, out var maxX, out var minY, out var maxY);

        if (usable.Count == 0)
        {
            _logger.LogDebug(
                "Kriging layer {LayerIndex} skipped: 0 of {TotalModels} models usable (null {NullModels}, no resistivities {MissingResArray}, too few layers {InsufficientLayers}, below DOI {DoiFiltered}, invalid resistivity {InvalidResValue}, no coordinates {ModelsMissingCoords})",
                layerIndex,
                stats.TotalModels,
                stats.NullModels,
                stats.MissingResArray,
                stats.InsufficientLayers,
                stats.DoiFiltered,
                stats.InvalidResValue,
                stats.ModelsMissingCoords);
            return new InterpolationResult(new double[0, 0], 0, 0, 0, 0, false);
        }

        if (stats.ModelsWithCoords > 0 && stats.RawMinX <= stats.RawMaxX && stats.RawMinY <= stats.RawMaxY)
        {
            _logger.LogTrace(
                "Kriging layer {LayerIndex} input UTM extent X [{RawMinX:F2}, {RawMaxX:F2}], Y [{RawMinY:F2}, {RawMaxY:F2}] from {ModelsWithCoords} models",
                layerIndex,
                stats.RawMinX,
                stats.RawMaxX,
                stats.RawMinY,
                stats.RawMaxY,
                stats.ModelsWithCoords);
        }

        // A search radius of 0 falls back to the rangeMeters-derived default.
        var effectiveSearchRadius = searchRadiusMeters > 0.0
            ? searchRadiusMeters
            : Math.Max(1.0, rangeMeters);
        // When the caller passes a search radius below 1 m, the search keeps that value but
        // padding still uses at least 1 m.
        var effectiveKernelRadius = Math.Max(1.0, effectiveSearchRadius);
        // Pad the native sample bounds by the kernel radius.
        double padded_minX = Math.Round(minX - effectiveKernelRadius);
        // Bounds are rounded to whole meters; example minX 1000.4 with a 60 m radius gives 940.
        double padded_maxX = Math.Round(maxX + effectiveKernelRadius);
        double padded_minY = Math.Round(minY - effectiveKernelRadius);
        double padded_maxY = Math.Round(maxY + effectiveKernelRadius);

        _logger.LogTrace(
            "Kriging layer {LayerIndex} point extent X [{DataMinX:F2}, {DataMaxX:F2}], Y [{DataMinY:F2}, {DataMaxY:F2}] across {PointCount} models",
            layerIndex,
            minX,
            maxX,
            minY,
            maxY,
            usable.Count);

        // Size the grid to the resolution the user asked for (desiredResMeters), anchored at
        // padded_minX / padded_minY.
        if (desiredResMeters > 0.0 && nx >= 2 && ny >= 2)
        {
            // Unlike the IDW path the grid is not centered: it starts at padded_minX and reaches
            // (nx-1)*resolution east. Example: 940, nx 5, 10 m gives 980, whatever the data
            // extent.
            var resX2 = desiredResMeters;
            var resY2 = desiredResMeters;
            padded_maxX = padded_minX + (nx - 1) * resX2;
            padded_maxY = padded_minY + (ny - 1) * resY2;
        }

        // OrdinaryKriging2D works on its own Sample type, so the tuples are copied one for one.
        var samples = new List<OrdinaryKriging2D.Sample>(usable.Count);
        foreach (var item in usable)
        {
            samples.Add(new OrdinaryKriging2D.Sample(item.X, item.Y, item.Z));
        }

        // 1) Construct an experimental semivariogram from the point cloud and
        // 2) fit the exponential analytical model.
        var fittedVariogram = false;
        // Variogram lags reach 1.5 times the search radius (60 m gives 90 m); the 1e-6 floor keeps
        // the maximum lag above zero.
        var maxDistance = Math.Max(1e-6, effectiveSearchRadius * 1.5);
        // Computed before the try so the fallback branch has a sill even when fitting throws.
        var estimatedSill = EstimatePartialSill(samples);
        OrdinaryKriging2D.VariogramModel model;
        try
        {
            // Pairs of samples are grouped into 20 distance bins up to maxDistance.
            var exp = OrdinaryKriging2D.ComputeExperimentalVariogram(
                samples,
                numBins: 20,
                maxDistance: maxDistance);

            // The fitted model is exponential with the nugget pinned near zero, so only the
            // partial sill and range come from the data.
            model = OrdinaryKriging2D.FitVariogram(
                exp,
                OrdinaryKriging2D.VariogramModelType.Exponential,
                fixedNugget: 1e-10);
            fittedVariogram = true;

            _logger.LogTrace(
                "Kriging layer {LayerIndex} fitted exponential variogram: nugget {Nugget:F6}, partial sill {PartialSill:F6}, total sill {TotalSill:F6}, range {Range:F2} m, max distance {MaxDistance:F2} m",
                layerIndex,
                model.Nugget,
                model.PartialSill,
                model.SillTotal,
                model.Range,
                maxDistance);
        }
        catch (Exception exception)
        {
            // Fall back to a manual exponential model when the variogram fit fails.
            fittedVariogram = false;
            // The fallback uses rangeMeters, not the search radius, together with the sample
            // variance as partial sill.
            model = BuildManualVariogramModel(rangeMeters, estimatedSill);
            _logger.LogDebug(
                exception,
                "Kriging layer {LayerIndex} variogram fit failed, falling back to a manual exponential model: nugget {Nugget:F6}, partial sill {PartialSill:F6}, range {Range:F2} m",
                layerIndex,
                model.Nugget,
                model.PartialSill,
                model.Range);
        }

        // Neighbor count is clamped to 1..512, so 0 becomes 1 and 1000 becomes 512.
        var options = new OrdinaryKriging2D.KrigingOptions
        {
            SearchRadius = effectiveSearchRadius,
            MaxNeighbors = Math.Clamp(maxNeighbors, 1, 512),
            // Accept a single sample inside the search radius.
            MinNeighbors = 1.0
        };

        // Receives the padded bounds directly, without the half-cell extension used for IDW; the
        // second output grid is discarded.
        var gridValues = OrdinaryKriging2D.Grid(
            samples,
            model,
            padded_minX,
            padded_maxX,
            nx,
            padded_minY,
            padded_maxY,
            ny,
            out _,
            options);

        var filledCells = 0;

        // Same back-transform as the IDW path: kriged log10 values become resistivity, NaN cells
        // stay empty.
        if (useLog)
        {
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    var z = gridValues[i, j];
                    if (!double.IsNaN(z))
                    {
                        gridValues[i, j] = Math.Pow(10.0, z);
                        filledCells++;
                    }
                }
            }
        }
        else
        {
            for (var j = 0; j < ny; j++)
            {
                for (var i = 0; i < nx; i++)
                {
                    if (!double.IsNaN(gridValues[i, j]))
                    {
                        filledCells++;
                    }
                }
            }
        }

        var totalCells = nx * ny;
        var nanCells = totalCells - filledCells;
        _logger.LogDebug(
            "Kriging layer {LayerIndex} grid built from {SampleCount} samples: {FilledCells} of {TotalCells} cells filled ({NanCells} empty), search radius {SearchRadiusMeters:F2} m, max neighbors {MaxNeighbors}, fitted variogram {FittedVariogram}",
            layerIndex,
            samples.Count,
            filledCells,
            totalCells,
            nanCells,
            effectiveSearchRadius,
            options.MaxNeighbors,
            fittedVariogram);

        // The last flag is true only when the manual fallback variogram was used.
        return new InterpolationResult(gridValues, padded_minX, padded_minY, padded_maxX, padded_maxY, !fittedVariogram);
    }
    /// <summary>
    /// Tracks which filters rejected which models during UTM-point collection so the empty-grid DEBUG
    /// message can report where each model was dropped.
    /// </summary>
    private sealed class SampleStats
    {
        /// <summary>
        /// Counts models as a whole; every non-null model is counted once in the filter that
        /// dropped it, or not at all if it became a sample.
        /// </summary>
        public int TotalModels;
        public int NullModels;
        public int MissingResArray;
        public int InsufficientLayers;
        public int DoiFiltered;
        public int InvalidResValue;
        /// <summary>
        /// Coordinate counters are updated before the resistivity filters, so a model dropped later
        /// by one of those filters is also counted here or in ModelsMissingCoords.
        /// </summary>
        public int ModelsWithCoords;
        public int ModelsMissingCoords;
        /// <summary>
        /// Start at ±infinity so the first valid coordinate replaces them; they stay infinite when
        /// no model has coordinates.
        /// </summary>
        public double RawMinX = double.PositiveInfinity;
        public double RawMaxX = double.NegativeInfinity;
        public double RawMinY = double.PositiveInfinity;
        public double RawMaxY = double.NegativeInfinity;
    }

    /// <summary>
    /// Filters run in a fixed order: null model, missing resistivities, too few layers, below DOI,
    /// non-finite or non-positive value, then missing coordinates. The first failing check decides
    /// which counter a model adds to.
    /// </summary>
    private static List<(double X, double Y, double Z)> CollectSamples(
        List<MeanResistivityModel> models,
        int layerIndex,
        bool useLog,
        out SampleStats stats,
        out double minX,
        out double maxX,
        out double minY,
        out double maxY)
    {
        // A null list reports zero models.
        stats = new SampleStats
        {
            TotalModels = models?.Count ?? 0
        };

        var localMinX = double.PositiveInfinity;
        var localMaxX = double.NegativeInfinity;
        var localMinY = double.PositiveInfinity;
        var localMaxY = double.NegativeInfinity;

        // Capacity is the model count because at most one point is kept per model.
        var usable = new List<(double X, double Y, double Z)>(stats.TotalModels);
        if (models is null)
        {
            // Zero bounds for a null list; callers see an empty list and return before using them.
            minX = minY = maxX = maxY = 0.0;
            return usable;
        }

        foreach (var model in models)
        {
            if (model is null)
            {
                stats.NullModels++;
                continue;
            }

            // Track coordinate availability and the raw UTM window BEFORE any other filter
            // discards this model (DOI, invalid resistivity, missing layer, ...).
            var hasCoordinates = !double.IsNaN(model.UtmX)
                && !double.IsInfinity(model.UtmX)
                && !double.IsNaN(model.UtmY)
                && !double.IsInfinity(model.UtmY);
            if (hasCoordinates)
            {
                stats.ModelsWithCoords++;
                stats.RawMinX = Math.Min(stats.RawMinX, model.UtmX);
                stats.RawMaxX = Math.Max(stats.RawMaxX, model.UtmX);
                stats.RawMinY = Math.Min(stats.RawMinY, model.UtmY);
                stats.RawMaxY = Math.Max(stats.RawMaxY, model.UtmY);
            }
            else
            {
                stats.ModelsMissingCoords++;
            }

            if (model.Resistivities is null)
            {
                stats.MissingResArray++;
                continue;
            }

            // layerIndex must be a valid index into Resistivities; shorter models are dropped
            // rather than padded.
            if (model.Resistivities.Count <= layerIndex)
            {
                stats.InsufficientLayers++;
                continue;
            }

            // Hide every depth slice that extends past the Depth of Investigation plus a
            // small margin.
            if (!IsLayerWithinDoi(model, layerIndex))
            {
                stats.DoiFiltered++;
                continue;
            }

            var rho = model.Resistivities[layerIndex];
            // Only finite, strictly positive values are kept, because log10 of 0 or a negative
            // value is not finite; the check applies even when useLog is false.
            if (double.IsNaN(rho) || double.IsInfinity(rho) || rho <= 0)
            {
                stats.InvalidResValue++;
                continue;
            }

            if (!hasCoordinates)
            {
                // Models that pass every value filter but lack coordinates are dropped here; they
                // were already counted in ModelsMissingCoords.
                continue;
            }

            // Example: 250 ohm-m becomes about 2.398 in log10.
            var z = useLog ? Math.Log10(rho) : rho;
            usable.Add((model.UtmX, model.UtmY, z));
            localMinX = Math.Min(localMinX, model.UtmX);
            localMaxX = Math.Max(localMaxX, model.UtmX);
            localMinY = Math.Min(localMinY, model.UtmY);
            localMaxY = Math.Max(localMaxY, model.UtmY);
        }

        // Zero bounds replace the unused infinities when nothing survived.
        if (usable.Count == 0)
        {
            minX = maxX = minY = maxY = 0.0;
        }
        else
        {
            minX = localMinX;
            maxX = localMaxX;
            minY = localMinY;
            maxY = localMaxY;
        }

        return usable;
    }

    /// <summary>
    /// Returns the population variance of the sample values (divided by n, not n-1), floored at
    /// 1e-6. An empty or null list returns 1.0. Example: values 1 and 3 give mean 2 and variance 1.
    /// </summary>
    private static double EstimatePartialSill(IReadOnlyList<OrdinaryKriging2D.Sample> samples)
    {
        if (samples is null || samples.Count == 0)
        {
            return 1.0;
        }

        var mean = samples.Average(sample => sample.Z);
        var variance = samples.Sum(sample =>
        {
            var delta = sample.Z - mean;
            return delta * delta;
        }) / Math.Max(1, samples.Count);

        return Math.Max(1e-6, variance);
    }

    /// <summary>
    /// Builds the manual exponential variogram used when <see cref="OrdinaryKriging2D.FitVariogram"/> fails:
    /// nugget nearly zero, partial sill equal to the sample variance, and the range derived from the
    /// caller's UI range.
    /// </summary>
    private static OrdinaryKriging2D.VariogramModel BuildManualVariogramModel(double uiRange, double partialSill)
    {
        // The range is a third of the caller's range (60 m gives 20 m), floored at 1e-6; the
        // partial sill is kept at 1e-12 or more.
        var range = Math.Max(1e-6, uiRange / 3.0);
        return new OrdinaryKriging2D.VariogramModel(
            OrdinaryKriging2D.VariogramModelType.Exponential,
            nugget: 1e-10,
            partialSill: Math.Max(1e-12, partialSill),
            range: range);
    }

    /// <summary>
    /// Returns whether a model's depth slice at <paramref name="layerIndex"/> can be rendered.
    /// The slice is kept only when it lies no more than <see cref="ExtraLayersBelowDoi"/> mesh layer
    /// below the layer containing the model's Depth of Investigation (DOI).
    /// </summary>
    private static bool IsLayerWithinDoi(MeanResistivityModel model, int layerIndex)
    {
        // A null model is never kept.
        if (model is null)
        {
            return false;
        }

        // A missing or non-positive DOI means no depth limit, so every layer is kept.
        var doi = model.DoiMeters;
        if (!doi.HasValue || doi.Value <= 0.0)
        {
            return true;
        }

        var maxDepth = doi.Value;
        // NaN passes the <= 0 check above, so NaN and infinite DOIs are caught here and also keep
        // every layer.
        if (double.IsNaN(maxDepth) || double.IsInfinity(maxDepth))
        {
            return true;
        }

        var thicknesses = model.Thicknesses;
        if (thicknesses is null || thicknesses.Count == 0)
        {
            // Without cell thicknesses we cannot compute a bottom boundary, so keep only the top
            // two layers.
            return layerIndex <= 1;
        }

        // cumulativeBottom is the depth of the bottom of the layers walked so far, starting at the
        // surface.
        var cumulativeBottom = 0.0;
        var doiLayerIndex = -1;

        // Finds the first layer whose bottom reaches the DOI. Example: thicknesses 5, 5, 10, 10
        // and DOI 12 give bottoms 5, 10, 20, so layer 2 holds the DOI; a DOI of exactly 10 lands
        // in layer 1 because the test is <=.
        for (var i = 0; i < thicknesses.Count; i++)
        {
            var cur = MeanResistivityGridUtilities.SanitizeThickness(thicknesses[i]);
            var bottom = cumulativeBottom + cur;
            if (maxDepth <= bottom)
            {
                doiLayerIndex = i;
                break;
            }
            cumulativeBottom = bottom;
        }

        if (doiLayerIndex < 0)
        {
            // DOI sits past the last mesh layer - everything is within range.
            return true;
        }

        // Continuing the example, layer 2 plus one extra keeps layers 0 to 3 and drops layer 4 and
        // deeper.
        var maxKeepIndex = doiLayerIndex + ExtraLayersBelowDoi;
        return layerIndex <= maxKeepIndex;
    }
}
