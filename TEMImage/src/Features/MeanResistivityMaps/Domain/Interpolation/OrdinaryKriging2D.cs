/*
 * Estimates a 2D surface from scattered samples by ordinary kriging. ComputeExperimentalVariogram
 * bins half squared value differences of sample pairs by separation distance. FitVariogram then
 * tunes a spherical or exponential model's nugget, partial sill and range by repeated coarse grid
 * searches that minimise pair-count-weighted squared error. Grid takes that model and, for each
 * node, gathers nearby samples through a spatial hash, solves the kriging system and returns the
 * estimate plus an error variance. Nodes get NaN when too few neighbours are found or the system
 * cannot be solved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TEMImage.Features.MeanResistivityMaps.Domain.Interpolation {
    /// <summary>
    /// 2D Ordinary Kriging with Spherical/Exponential variogram models,
    /// variogram fitting via grid search, and grid-based kriging with
    /// neighborhood selection and variance estimation.
    /// </summary>
    internal static class OrdinaryKriging2D {
        /// <summary>
        /// Selects which normalised shape function Semivariogram scales by the partial sill.
        /// </summary>
        internal enum VariogramModelType {
            Spherical,
            Exponential
        }

        /// <summary>
        /// Single spatial sample with X, Y coordinates and Z value.
        /// </summary>
        internal readonly struct Sample {
            public readonly double X, Y, Z;
            public Sample(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        /// <summary>
        /// Variogram model with nugget, partial sill, and range parameters.
        /// </summary>
        internal sealed class VariogramModel {
            public VariogramModelType Type { get; }
            public double Nugget { get; }
            public double PartialSill { get; }
            public double Range { get; }
            /// <summary>
            /// The level the semivariogram approaches at long lags, and the covariance this code
            /// uses at zero separation.
            /// </summary>
            public double SillTotal => Nugget + PartialSill;

            /// <summary>
            /// Rejects a negative nugget or partial sill and a non-positive range, which is why the
            /// fitting code clamps its candidates to at least 1e-6 (or 0 for the nugget) before
            /// building models.
            /// </summary>
            public VariogramModel(VariogramModelType type, double nugget, double partialSill, double range) {
                if (partialSill < 0) throw new ArgumentOutOfRangeException(nameof(partialSill));
                if (range <= 0) throw new ArgumentOutOfRangeException(nameof(range));
                if (nugget < 0) throw new ArgumentOutOfRangeException(nameof(nugget));
                Type = type;
                Nugget = nugget;
                PartialSill = partialSill;
                Range = range;
            }

            /// <summary>
            /// Computes semivariogram value at lag distance h.
            /// </summary>
            public double Semivariogram(double h) {
                // A zero lag returns the nugget, not zero, so Covariance(0) equals PartialSill
                // rather than SillTotal.
                if (h <= 0.0) return Nugget;
                // Example, spherical with nugget 1, partial sill 4, range 100 at h = 50: hr = 0.5,
                // core = 0.75 - 0.0625 = 0.6875, gamma = 1 + 4 * 0.6875 = 3.75.
                double gamma = Type switch {
                    VariogramModelType.Spherical => Nugget + PartialSill * SphericalCore(h, Range),
                    VariogramModelType.Exponential => Nugget + PartialSill * ExponentialCore(h, Range),
                    _ => throw new NotSupportedException()
                };
                return gamma;
            }

            /// <summary>
            /// Covariance function derived from semivariogram: C(h) = Sill - gamma(h).
            /// </summary>
            public double Covariance(double h) {
                double gamma = Semivariogram(h);
                // Continuing the example, covariance = 5 - 3.75 = 1.25; beyond the spherical range
                // it becomes 0.
                return SillTotal - gamma;
            }

            private static double SphericalCore(double h, double range) {
                // At h equal to the range the polynomial gives 1.5 - 0.5 = 1, so clamping beyond
                // it keeps the curve continuous.
                if (h >= range) return 1.0;
                double hr = h / range;
                return 1.5 * hr - 0.5 * hr * hr * hr;
            }

            private static double ExponentialCore(double h, double range) {
                // Approaches 1 only asymptotically; at h = range it is about 0.632, so the range
                // acts as a decay scale, not the distance where the sill is reached.
                return 1.0 - Math.Exp(-h / range);
            }
        }

        /// <summary>
        /// Experimental variogram computed from sample pairs.
        /// </summary>
        internal sealed class ExperimentalVariogram {
            /// <summary>
            /// Parallel per-bin arrays: bin centre distance, mean semivariance (NaN for an empty
            /// bin) and pair count.
            /// </summary>
            public readonly double[] BinCenters;
            public readonly double[] Gamma;
            public readonly int[] Counts;
            /// <summary>
            /// The binning cutoff hMax; FitVariogram derives its initial range and range search
            /// bounds from it.
            /// </summary>
            public readonly double MaxDistance;

            public ExperimentalVariogram(double[] binCenters, double[] gamma, int[] counts, double maxDistance) {
                BinCenters = binCenters;
                Gamma = gamma;
                Counts = counts;
                MaxDistance = maxDistance;
            }
        }

        /// <summary>
        /// Spatial hash grid for efficient neighbor queries.
        /// </summary>
        private sealed class GridHash {
            private readonly double _cellSize;
            /// <summary>
            /// Maps integer cell coordinates to the indices of samples falling in that cell.
            /// </summary>
            private readonly Dictionary<(int i, int j), List<int>> _cells;
            private readonly IReadOnlyList<Sample> _samples;

            public GridHash(IReadOnlyList<Sample> pts, double cellSize) {
                _samples = pts;
                // Floored at 1e-6 so Hash never divides by zero.
                _cellSize = Math.Max(1e-6, cellSize);
                _cells = new Dictionary<(int, int), List<int>>(pts.Count);
                Build();
            }

            /// <summary>
            /// Buckets each sample index under the cell holding its coordinates.
            /// </summary>
            private void Build() {
                for (int idx = 0; idx < _samples.Count; idx++) {
                    var s = _samples[idx];
                    var key = Hash(s.X, s.Y);
                    if (!_cells.TryGetValue(key, out var list)) {
                        list = new List<int>(4);
                        _cells[key] = list;
                    }
                    list.Add(idx);
                }
            }

            private (int, int) Hash(double x, double y) {
                // Math.Floor rather than a cast keeps negative coordinates in the right cell: -0.5
                // with cell size 1 maps to -1, not 0.
                int i = (int)Math.Floor(x / _cellSize);
                int j = (int)Math.Floor(y / _cellSize);
                return (i, j);
            }

            /// <summary>
            /// Clears the caller's list, scans the square block of cells that can reach the radius,
            /// then keeps only samples within the true circle; results come in cell-scan order, not
            /// by distance.
            /// </summary>
            public void RadiusQuery(double x, double y, double radius, List<int> neighbors) {
                neighbors.Clear();
                // The radius is raised to at least one cell size, so a smaller requested radius
                // still searches one cell's width.
                double r = Math.Max(radius, _cellSize);
                double r2 = r * r;
                // With radius equal to cell size (as Grid sets it) span is 1, so a 3x3 block of
                // cells is scanned.
                int span = (int)Math.Ceiling(r / _cellSize);
                var center = Hash(x, y);

                for (int di = -span; di <= span; di++) {
                    for (int dj = -span; dj <= span; dj++) {
                        var key = (center.Item1 + di, center.Item2 + dj);
                        if (!_cells.TryGetValue(key, out var list)) continue;
                        foreach (int idx in list) {
                            var s = _samples[idx];
                            double dx = s.X - x, dy = s.Y - y;
                            if (dx * dx + dy * dy <= r2) {
                                neighbors.Add(idx);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Configuration options for kriging interpolation.
        /// </summary>
        internal sealed class KrigingOptions {
            /// <summary>Search radius for nearest neighbors.</summary>
            public double SearchRadius { get; set; } = 200.0;
            /// <summary>Maximum number of neighbors to consider.</summary>
            public int MaxNeighbors { get; set; } = 64;
            /// <summary>Minimum number of neighbors required.</summary>
            public double MinNeighbors { get; set; } = 2.0;
        }

        /// <summary>
        /// Computes experimental variogram from sample pairs with distance binning.
        /// </summary>
        internal static ExperimentalVariogram ComputeExperimentalVariogram(
            IReadOnlyList<Sample> samples, int numBins = 20,
            double? maxDistance = null, int maxPairs = 1000000) {
            
            // Fewer than two samples yield no pairs and are rejected.
            if (samples == null || samples.Count < 2)
                throw new ArgumentException("Need at least 2 samples");

            int n = samples.Count;
            double xmin = samples.Min(s => s.X), xmax = samples.Max(s => s.X);
            double ymin = samples.Min(s => s.Y), ymax = samples.Max(s => s.Y);
            double diag = Math.Sqrt((xmax - xmin) * (xmax - xmin) + (ymax - ymin) * (ymax - ymin));

            const double epsDist = 1e-6;
            // Defaults to half the bounding-box diagonal: a 300 by 400 extent gives diag 500 and
            // hMax 250.
            double hMax = Math.Max(epsDist, maxDistance ?? (0.5 * diag));
            // At least four equal-width bins are used whatever numBins asks for.
            int bins = Math.Max(4, numBins);
            var edges = Enumerable.Range(0, bins + 1).Select(i => i * hMax / bins).ToArray();
            var centers = new double[bins];
            for (int i = 0; i < bins; i++) centers[i] = 0.5 * (edges[i] + edges[i + 1]);
            var sum = new double[bins];
            var cnt = new int[bins];

            // Fixed seed makes pair subsampling, and so the variogram, reproducible between runs.
            var rnd = new Random(1234);
            long totalPairs = (long)n * (n - 1) / 2;
            // Keeps pairs with a probability that targets about maxPairs: n = 2000 gives 1,999,000
            // pairs, so each is kept with probability about 0.5.
            double sampleP = totalPairs > maxPairs ? (double)maxPairs / totalPairs : 1.0;

            for (int i = 0; i < n; i++) {
                for (int j = i + 1; j < n; j++) {
                    if (sampleP < 1.0 && rnd.NextDouble() > sampleP) continue;
                    double dx = samples[i].X - samples[j].X;
                    double dy = samples[i].Y - samples[j].Y;
                    double h = Math.Sqrt(dx * dx + dy * dy);
                    // Coincident points and pairs beyond hMax are left out of every bin.
                    if (h <= 0 || h > hMax) continue;
                    double dz = samples[i].Z - samples[j].Z;
                    double gamma = 0.5 * dz * dz;
                    // Clamps the bin at exactly hMax: with hMax 250 and 20 bins, h = 250 gives
                    // floor 20, clamped to 19.
                    int b = (int)Math.Min(bins - 1, Math.Floor(h / hMax * bins));
                    sum[b] += gamma;
                    cnt[b]++;
                }
            }

            // Turns sums into means; empty bins become NaN so FitVariogram skips them.
            for (int i = 0; i < bins; i++) {
                if (cnt[i] > 0) sum[i] /= cnt[i];
                else sum[i] = double.NaN;
            }

            return new ExperimentalVariogram(centers, sum, cnt, hMax);
        }

        /// <summary>
        /// Fits a variogram model to experimental data using coordinate descent optimization.
        /// </summary>
        internal static VariogramModel FitVariogram(ExperimentalVariogram variogram, 
            VariogramModelType preferredType = VariogramModelType.Spherical, 
            double? fixedRange = null, double? fixedNugget = null, double? fixedPartialSill = null) {
            
            if (variogram == null) throw new ArgumentNullException(nameof(variogram));

            var xs = new List<double>();
            var ys = new List<double>();
            var w = new List<double>();

            // Only populated bins are fitted, each weighted by its pair count so well-supported
            // lags dominate the error.
            for (int i = 0; i < variogram.BinCenters.Length; i++) {
                double gamma = variogram.Gamma[i];
                int count = variogram.Counts[i];
                if (count > 0 && !double.IsNaN(gamma)) {
                    xs.Add(variogram.BinCenters[i]);
                    ys.Add(gamma);
                    w.Add(count);
                }
            }

            // Three points are required before the three-parameter search runs.
            if (xs.Count < 3) throw new InvalidOperationException("Not enough variogram points to fit.");

            double maxGamma = Math.Max(ys.Where(v => !double.IsNaN(v)).DefaultIfEmpty(0.0).Max(), 1e-6);
            // Starting guess: with maxGamma 10, nugget 0.5, partial sill 9.5, and range half the
            // variogram cutoff.
            double nugget = fixedNugget ?? Math.Max(0.0, 0.05 * maxGamma);
            double partialSill = fixedPartialSill ?? Math.Max(1e-6, maxGamma - nugget);
            double range = fixedRange ?? (0.5 * variogram.MaxDistance);

            // Initial search bounds: nugget 0 to 0.9·maxGamma, partial sill 1e-6 to 2·maxGamma,
            // range 5% to 200% of the cutoff, with the range maximum at least 1.1 times its
            // minimum.
            double rv = 0.0;
            double rmax = Math.Max(1e-6, 0.9 * maxGamma);
            double pmin = 1e-6;
            double pmax = Math.Max(1e-6, 2.0 * maxGamma);
            double amin = Math.Max(1e-6, 0.05 * variogram.MaxDistance);
            double amax = Math.Max(amin * 1.1, 2.0 * variogram.MaxDistance);

            // Fixing a parameter collapses its bounds to one value, so the search keeps it
            // constant.
            if (fixedNugget.HasValue) {
                double nug = fixedNugget.Value;
                nugget = Math.Max(0, nug);
                rv = nugget;
                rmax = nugget;
            }
            if (fixedPartialSill.HasValue) {
                double psill = fixedPartialSill.Value;
                partialSill = Math.Max(1e-6, psill);
                pmin = partialSill;
                pmax = partialSill;
            }
            if (fixedRange.HasValue) {
                double r = fixedRange.Value;
                range = Math.Max(1e-6, r);
                amin = range;
                amax = range;
            }

            bool fixNug = fixedNugget.HasValue;
            // The starting model's error is the baseline; a search result replaces it only when
            // strictly lower.
            var best = new VariogramModel(preferredType, nugget, partialSill, range);
            double bestSSE = Sse(xs, ys, w, best);

            // Three passes of coordinate descent, each searching nugget, then partial sill, then
            // range while holding the others at their latest values.
            for (int outer = 0; outer < 3; outer++) {
                if (!fixNug) {
                    var (bestC0, sseC0) = ArgMinNugget(xs, ys, w, preferredType, rv, rmax, partialSill, range);
                    if (sseC0 < bestSSE) { nugget = bestC0; bestSSE = sseC0; best = new VariogramModel(preferredType, nugget, partialSill, range); }
                }
                var (bestP, sseP) = ArgMinPartialSill(xs, ys, w, preferredType, pmin, pmax, nugget, range);
                if (sseP < bestSSE) { partialSill = bestP; bestSSE = sseP; best = new VariogramModel(preferredType, nugget, partialSill, range); }
                var (bestA, sseA) = ArgMinRange(xs, ys, w, preferredType, amin, amax, nugget, partialSill);
                if (sseA < bestSSE) { range = bestA; bestSSE = sseA; best = new VariogramModel(preferredType, nugget, partialSill, range); }

                if (!fixNug) {
                    // Bounds narrow around the current value to a quarter below and at most four
                    // times above, e.g. nugget 0.5 gives lower bound 0.125 and upper bound
                    // min(previous, 2.000001).
                    rv = Math.Max(0.0, nugget * 0.25);
                    rmax = Math.Min(Math.Max(rmax, 1e-6), nugget * 4.0 + 1e-6);
                }
                if (!fixedPartialSill.HasValue) {
                    pmin = Math.Max(1e-6, partialSill * 0.25);
                    pmax = Math.Min(Math.Max(pmax, 1e-6), partialSill * 4.0 + 1e-6);
                }
                if (!fixedRange.HasValue) {
                    amin = Math.Max(1e-6, range * 0.25);
                    amax = Math.Min(Math.Max(amax, 1e-6), range * 4.0 + 1e-6);
                }
            }

            return best;
        }

        /// <summary>
        /// Evaluates 13 evenly spaced nuggets including both bounds and returns the lowest-error
        /// one; ties keep the earlier, smaller value.
        /// </summary>
        private static (double bestNugget, double bestSSE) ArgMinNugget(List<double> xs, List<double> ys, List<double> ws,
            VariogramModelType type, double nuggetMin, double nuggetMax, double partialSill, double range) {
            double bestValue = nuggetMin;
            double bestSSE = double.PositiveInfinity;
            const int steps = 12;
            for (int i = 0; i <= steps; i++) {
                double v = Lerp(nuggetMin, nuggetMax, i / (double)steps);
                double sse = Sse(xs, ys, ws, new VariogramModel(type, v, partialSill, range));
                if (sse < bestSSE) { bestSSE = sse; bestValue = v; }
            }
            return (bestValue, bestSSE);
        }

        /// <summary>
        /// Same 13-point search as ArgMinNugget, over the partial sill.
        /// </summary>
        private static (double bestPartialSill, double bestSSE) ArgMinPartialSill(List<double> xs, List<double> ys, List<double> ws,
            VariogramModelType type, double partialSillMin, double partialSillMax, double nugget, double range) {
            double bestValue = partialSillMin;
            double bestSSE = double.PositiveInfinity;
            const int steps = 12;
            for (int i = 0; i <= steps; i++) {
                double v = Lerp(partialSillMin, partialSillMax, i / (double)steps);
                double sse = Sse(xs, ys, ws, new VariogramModel(type, nugget, v, range));
                if (sse < bestSSE) { bestSSE = sse; bestValue = v; }
            }
            return (bestValue, bestSSE);
        }

        /// <summary>
        /// Same 13-point search, over the range.
        /// </summary>
        private static (double bestRange, double bestSSE) ArgMinRange(List<double> xs, List<double> ys, List<double> ws,
            VariogramModelType type, double rangeMin, double rangeMax, double nugget, double partialSill) {
            double bestValue = rangeMin;
            double bestSSE = double.PositiveInfinity;
            const int steps = 12;
            for (int i = 0; i <= steps; i++) {
                double v = Lerp(rangeMin, rangeMax, i / (double)steps);
                double sse = Sse(xs, ys, ws, new VariogramModel(type, nugget, partialSill, v));
                if (sse < bestSSE) { bestSSE = sse; bestValue = v; }
            }
            return (bestValue, bestSSE);
        }

        /// <summary>
        /// Weighted sum of squared differences between each bin's semivariance and the model at the
        /// bin centre.
        /// </summary>
        private static double Sse(List<double> xs, List<double> ys, List<double> ws, VariogramModel model) {
            double sse = 0.0;
            for (int i = 0; i < xs.Count; i++) {
                double g = model.Semivariogram(xs[i]);
                double d = ys[i] - g;
                sse += ws[i] * d * d;
            }
            return sse;
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        /// <summary>
        /// Performs ordinary kriging interpolation on a 2D grid with optional variance output.
        /// </summary>
        internal static double[,] Grid(
            IReadOnlyList<Sample> samples,
            VariogramModel model,
            double xmin, double xmax, int nx,
            double ymin, double ymax, int ny,
            out double[,] variance,
            KrigingOptions? options = null) {
            
            options ??= new KrigingOptions();
            if (samples == null || samples.Count == 0) throw new ArgumentException("No samples");

            // Results are indexed [x, y], the same layout InverseDistanceWeighting.IdwGrid
            // returns.
            var grid = new double[nx, ny];
            variance = new double[nx, ny];

            // Cell size equals the search radius, so each neighbour query scans a 3x3 cell block.
            var hash = new GridHash(samples, options.SearchRadius);
            // Reused across nodes; RadiusQuery clears it each time.
            var neighbors = new List<int>(options.MaxNeighbors * 2);

            // Nodes sit on both endpoints: xmin 0, xmax 100, nx 5 gives spacing 25 and nodes 0,
            // 25, 50, 75, 100; a single node sits at xmin.
            double dx = (nx > 1) ? (xmax - xmin) / (nx - 1) : 0.0;
            double dy = (ny > 1) ? (ymax - ymin) / (ny - 1) : 0.0;

            for (int i = 0; i < nx; i++) {
                double gx = xmin + i * dx;
                for (int j = 0; j < ny; j++) {
                    double gy = ymin + j * dy;

                    hash.RadiusQuery(gx, gy, options.SearchRadius, neighbors);
                    // Keeps only the MaxNeighbors nearest samples by squared distance to the node.
                    if (neighbors.Count > options.MaxNeighbors) {
                        neighbors.Sort((a, b) => {
                            var sa = samples[a]; var sb = samples[b];
                            return ((sa.X - gx) * (sa.X - gx) + (sa.Y - gy) * (sa.Y - gy))
                                .CompareTo((sb.X - gx) * (sb.X - gx) + (sb.Y - gy) * (sb.Y - gy));
                        });
                        neighbors.RemoveRange(options.MaxNeighbors, neighbors.Count - options.MaxNeighbors);
                    }
                    // With the default of 2, a node with zero or one sample in range is NaN.
                    if (neighbors.Count < options.MinNeighbors) {
                        grid[i, j] = double.NaN;
                        variance[i, j] = double.NaN;
                        continue;
                    }

                    int n = neighbors.Count;
                    // Augmented system: an n by n covariance block plus a row and column of ones
                    // whose Lagrange multiplier forces the weights to sum to 1.
                    var A = new double[n + 1, n + 1];
                    var b = new double[n + 1];

                    for (int a = 0; a < n; a++) {
                        var pa = samples[neighbors[a]];
                        for (int c = 0; c < n; c++) {
                            var pc = samples[neighbors[c]];
                            double h = Dist(pa.X, pa.Y, pc.X, pc.Y);
                            // The diagonal uses SillTotal directly because Covariance(0) would
                            // return only the partial sill; distinct samples at the same location
                            // still get Covariance(0) off the diagonal.
                            A[a, c] = (a == c) ? model.SillTotal : model.Covariance(h);
                        }
                        A[a, n] = 1.0;
                        A[n, a] = 1.0;

                        double d = Dist(pa.X, pa.Y, gx, gy);
                        // Right-hand side holds the covariance between each neighbour and the
                        // node.
                        b[a] = model.Covariance(d);
                    }
                    A[n, n] = 0.0;
                    // Unbiasedness constraint: weights sum to 1.
                    b[n] = 1.0;

                    var x = new double[n + 1];
                    // A singular or near-singular system, for example from duplicated neighbours,
                    // makes the node NaN instead of throwing.
                    bool ok = SolveLinear(A, b, x);

                    if (!ok) {
                        grid[i, j] = double.NaN;
                        variance[i, j] = double.NaN;
                        continue;
                    }

                    double val = 0.0;
                    // Estimate is the weighted sum of neighbour values; weights can be negative.
                    for (int a = 0; a < n; a++) val += x[a] * samples[neighbors[a]].Z;
                    grid[i, j] = val;

                    double sillTot = model.SillTotal;
                    double sum = 0.0;
                    for (int a = 0; a < n; a++) sum += x[a] * b[a];
                    double mu = x[n];
                    // Ordinary kriging variance C(0) - Σλ·c - μ with this system's sign for μ;
                    // small negative results from rounding are clamped to 0.
                    double varVal = sillTot - sum - mu;
                    variance[i, j] = Math.Max(0.0, varVal);
                }
            }

            return grid;
        }

        /// <summary>
        /// Gauss-Jordan elimination with partial pivoting on an augmented copy, leaving A and b
        /// unchanged and writing the solution into x.
        /// </summary>
        private static bool SolveLinear(double[,] A, double[] b, double[] x) {
            int n = b.Length;
            var M = new double[n, n + 1];
            for (int i = 0; i < n; i++) {
                for (int j = 0; j < n; j++) M[i, j] = A[i, j];
                M[i, n] = b[i];
            }

            for (int k = 0; k < n; k++) {
                double maxVal = 0.0;
                int piv = k;
                for (int i = k; i < n; i++) {
                    double val = Math.Abs(M[i, k]);
                    if (val > maxVal) {
                        maxVal = val;
                        piv = i;
                    }
                }
                // A best pivot below 1e-15 means the column is effectively zero, so the system is
                // reported unsolvable.
                if (maxVal < 1e-15) return false;
                if (piv != k) {
                    for (int j = k; j <= n; j++) {
                        double tmp = M[k, j];
                        M[k, j] = M[piv, j];
                        M[piv, j] = tmp;
                    }
                }

                double diag = M[k, k];
                // Normalising the pivot row to 1 lets the last column hold the solution directly
                // at the end.
                for (int j = k; j <= n; j++) M[k, j] /= diag;

                // Eliminates the pivot column in every other row, above and below, so no back
                // substitution is needed.
                for (int i = 0; i < n; i++) {
                    if (i == k) continue;
                    double f = M[i, k];
                    // Rows already zero in this column are skipped.
                    if (Math.Abs(f) < 1e-18) continue;
                    for (int j = k; j <= n; j++)
                        M[i, j] -= f * M[k, j];
                }
            }

            for (int i = 0; i < n; i++) x[i] = M[i, n];
            return true;
        }

        /// <summary>
        /// Euclidean distance between two points.
        /// </summary>
        private static double Dist(double x1, double y1, double x2, double y2) {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
