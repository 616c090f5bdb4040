/*
 * Interpolates scattered (X, Y, Z) samples onto a regular grid by ordinary kriging. The usual flow
 * has three steps. ComputeExperimentalVariogram bins half squared differences of sample pairs by
 * their separation. FitVariogram fits a spherical or exponential VariogramModel to those bins by
 * weighted grid-search coordinate descent. Grid then finds each node's neighbors through a spatial
 * hash, keeps the nearest up to a cap, and solves one small kriging system per node with a
 * Gauss-Jordan routine. Nodes with too few neighbors or a singular system come out as NaN in both
 * the estimate and the variance arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TEMImager.DataProcessing
{
    /// <summary>
    /// Ordinary Kriging 2D with stationary covariance (spherical or exponential) and no external trend.
    /// No third-party deps; uses a tiny in-place Gaussian elimination solver.
    /// </summary>
    internal static class OrdinaryKriging2D
    {
        // ---- Public types that the rest of your code can use/keep as-is names ----
        internal readonly struct Sample
        {
            /// <summary>
            /// Z is the interpolated value. X and Y are planar coordinates, in the same units as
            /// the search radius and the variogram range they are compared against.
            /// </summary>
            public readonly double X, Y, Z;
            public Sample(double x, double y, double z) { X = x; Y = y; Z = z; }
        }

        internal enum VariogramModelType { Spherical, Exponential }

        /// <summary>
        /// Immutable model. The constructor rejects a negative nugget, a negative partial sill and
        /// a non-positive range, so the cores never divide by zero.
        /// </summary>
        internal sealed class VariogramModel
        {
            public VariogramModelType Type { get; }
            public double Nugget { get; }       // c0
            public double PartialSill { get; }  // sill - nugget  (B)
            public double Range { get; }        // a

            /// <summary>
            /// Covariance treats this as the sill, and Grid puts it directly on the kriging matrix
            /// diagonal.
            /// </summary>
            public double SillTotal => Nugget + PartialSill;

            public VariogramModel(VariogramModelType type, double nugget, double partialSill, double range)
            {
                if (partialSill < 0) throw new ArgumentOutOfRangeException(nameof(partialSill));
                if (range <= 0) throw new ArgumentOutOfRangeException(nameof(range));
                if (nugget < 0) throw new ArgumentOutOfRangeException(nameof(nugget));
                Type = type; Nugget = nugget; PartialSill = partialSill; Range = range;
            }

            /// <summary>Semivariogram γ(h); returns the nugget for h &lt;= 0.</summary>
            public double Semivariogram(double h)
            {
                // At zero distance only the nugget is returned, so Covariance(0) equals
                // PartialSill, not SillTotal.
                if (h <= 0) return Nugget;
                return Type switch
                {
                    VariogramModelType.Spherical => Nugget + PartialSill * SphericalCore(h, Range),
                    VariogramModelType.Exponential => Nugget + PartialSill * ExponentialCore(h, Range),
                    _ => throw new NotSupportedException()
                };
            }

            /// <summary>Stationary covariance C(h) = sill - γ(h).</summary>
            public double Covariance(double h)
            {
                // Example: nugget 0.1, partial sill 0.9, spherical model with h at or beyond the
                // range gives γ = 1.0 and C = 0.
                var g = Semivariogram(h);
                return SillTotal - g;
            }

            private static double SphericalCore(double h, double range)
            {
                // Beyond the range the curve is flat at 1, so γ reaches the total sill. Example: h
                // = range/2 gives x = 0.5 and 0.75 − 0.0625 = 0.6875.
                if (h >= range) return 1.0;
                double x = h / range;
                return 1.5 * x - 0.5 * x * x * x;
            }
            /// <summary>
            /// Reaches 1 only asymptotically: at h = range it is about 0.632, and at h = 3·range
            /// about 0.95.
            /// </summary>
            private static double ExponentialCore(double h, double range)
            {
                // Note: some define "practical range" a with exp(-3h/a); here 'a' is the model parameter
                return 1.0 - Math.Exp(-h / range);
            }
        }

        /// <summary>
        /// BinCenters, Gamma and Counts are parallel arrays of one length. Empty bins hold NaN in
        /// Gamma with count 0.
        /// </summary>
        internal sealed class ExperimentalVariogram
        {
            public readonly double[] BinCenters;
            public readonly double[] Gamma;
            public readonly int[] Counts;
            public readonly double MaxDistance;

            public ExperimentalVariogram(double[] binCenters, double[] gamma, int[] counts, double maxDistance)
            {
                BinCenters = binCenters; Gamma = gamma; Counts = counts; MaxDistance = maxDistance;
            }
        }

        /// <summary>
        /// Compute an isotropic experimental variogram with simple pair subsampling for large N.
        /// </summary>
        internal static ExperimentalVariogram ComputeExperimentalVariogram(
            IReadOnlyList<Sample> samples,
            int numBins = 20,
            double? maxDistance = null,
            int maxPairs = 1_000_000)
        {
            // Fewer than two samples leave no pair to bin. The loops below visit each unordered
            // pair once (j > i).
            if (samples == null || samples.Count < 2) throw new ArgumentException("Need at least 2 samples");
            int N = samples.Count;

            // Domain bounds and default max distance = bbox diagonal / 2 (common heuristic)
            double xmin = samples.Min(s => s.X), xmax = samples.Max(s => s.X);
            double ymin = samples.Min(s => s.Y), ymax = samples.Max(s => s.Y);
            double diag = Math.Sqrt((xmax - xmin) * (xmax - xmin) + (ymax - ymin) * (ymax - ymin));
            double eps = 1e-6;
            // Half the bounding-box diagonal is the default lag cut-off. eps keeps hMax positive
            // when all samples coincide or maxDistance is zero or negative, which protects the
            // bin-index division.
            double hMax = Math.Max(eps, maxDistance ?? 0.5 * diag);

            // Bin edges & centers
            double[] edges = Enumerable.Range(0, numBins + 1).Select(i => i * hMax / numBins).ToArray();
            double[] xbar = new double[numBins];
            // Bins have equal width hMax/numBins. Example: hMax 100 with 20 bins gives edges 0, 5,
            // …, 100 and centers 2.5, 7.5, …, 97.5.
            for (int i = 0; i < numBins; i++) xbar[i] = 0.5 * (edges[i] + edges[i + 1]);

            var gamma = new double[numBins];
            var counts = new int[numBins];

            // Pair subsampling to keep runtime bounded
            var rng = new Random(1234);
            // A fixed seed makes the subsampling repeat across runs. The count is computed in long
            // so N(N−1)/2 cannot overflow int. Example: N = 2000 gives 1,999,000 pairs and a keep
            // rate of about 0.5 with the default cap. The number of kept pairs is random around
            // maxPairs, not exact.
            long totalPairs = (long)N * (N - 1) / 2;
            double samplingRate = totalPairs > maxPairs ? (double)maxPairs / totalPairs : 1.0;

            for (int i = 0; i < N; i++)
            {
                var si = samples[i];
                for (int j = i + 1; j < N; j++)
                {
                    // crude pair sampling if too many
                    if (samplingRate < 1.0 && rng.NextDouble() > samplingRate) continue;

                    var sj = samples[j];
                    double dx = si.X - sj.X, dy = si.Y - sj.Y;
                    double h = Math.Sqrt(dx * dx + dy * dy);
                    // Coincident points (h = 0) and pairs beyond the cut-off contribute nothing.
                    if (h <= 0 || h > hMax) continue;

                    double g = 0.5 * (si.Z - sj.Z) * (si.Z - sj.Z);

                    // The clamp puts h == hMax into the last bin. Example: hMax 100 with 20 bins
                    // maps h = 37 to floor(7.4) = 7, and h = 100 to 20, clamped to 19.
                    int b = (int)Math.Min(numBins - 1, Math.Floor(h / hMax * numBins));
                    gamma[b] += g;
                    counts[b] += 1;
                }
            }

            for (int b = 0; b < numBins; b++)
            {
                // Sums become means. NaN marks empty bins so FitVariogram drops them.
                if (counts[b] > 0) gamma[b] /= counts[b];
                else gamma[b] = double.NaN; // will be filtered by fitter
            }

            return new ExperimentalVariogram(xbar, gamma, counts, hMax);
        }


        /// <summary>
        /// Fit a 3-parameter model (nugget c0, partial sill B, range a) by weighted least squares.
        /// Optimizes each parameter in coarse-to-fine coordinate descent (good for small search spaces).
        /// </summary>
        internal static VariogramModel FitVariogram(
            ExperimentalVariogram exp,
            VariogramModelType type,
            double? nugget0 = null,
            double? partialSill0 = null,
            double? range0 = null,
            int refinements = 3,
            double? fixedNugget = null)
        {
            if (exp == null) throw new ArgumentNullException(nameof(exp));

            // Clean target points: finite gamma and positive counts; weight by counts
            var xs = new List<double>();
            var ys = new List<double>();
            var ws = new List<double>();
            // Only bins with a positive count and finite gamma become targets. Each is weighted by
            // its pair count, so well-populated lags dominate the error.
            for (int i = 0; i < exp.BinCenters.Length; i++)
            {
                double g = exp.Gamma[i];
                int c = exp.Counts[i];
                if (c > 0 && !double.IsNaN(g) && !double.IsInfinity(g))
                {
                    xs.Add(exp.BinCenters[i]);
                    ys.Add(g);
                    ws.Add(c);
                }
            }
            // Three free parameters need at least three points.
            if (xs.Count < 3) throw new InvalidOperationException("Not enough variogram points to fit.");

            // Sensible starting values tied to data
            double ysMax = Math.Max(xs.Count > 0 ? ys.Where(v => !double.IsNaN(v)).Max() : 0, 1e-6);
            // ysMax is the largest bin gamma, floored at 1e-6 (xs holds at least three entries
            // here). Unless supplied, the nugget starts at 5% of ysMax, the partial sill at the
            // remainder and the range at half the lag cut-off. A fixed nugget overrides nugget0.
            double nug = fixedNugget ?? (nugget0 ?? Math.Max(0.0, 0.05 * ysMax)); // start small
            double psIit = partialSill0 ?? Math.Max(1e-6, ysMax - nug);
            double rng = range0 ?? (0.5 * exp.MaxDistance);                      // start mid-range

            // Bounds
            double nugMaxInit = Math.Max(1e-6, 0.9 * ysMax);                      // c0 <= 0.9 * max gamma
            // Initial search boxes: nugget in [0, 0.9·ysMax], partial sill up to 2·ysMax, range
            // from 5% to 200% of MaxDistance. rMax is kept above rMin.
            double nugMin = 0.0, nugMax = nugMaxInit;
            double psMin = 1e-6, psMax = Math.Max(1e-6, 2.0 * ysMax);
            double rMin = Math.Max(1e-6, 0.05 * exp.MaxDistance), rMax = Math.Max(rMin * 1.1, 2.0 * exp.MaxDistance);
            // A fixed nugget, with negative values raised to 0, collapses its interval to one
            // point, and the nugget step is skipped.
            if (fixedNugget.HasValue)
            {
                double fixedNug = fixedNugget.Value;
                nug = Math.Max(0, fixedNug);
                nugMin = nug;
                nugMax = nug;
            }
            bool nugFixed = fixedNugget.HasValue;

            // Coordinate-descent loops
            var cur = new VariogramModel(type, nug, psIit, rng);
            // Baseline error of the starting model. Each step replaces the model only on a strict
            // decrease, so the returned fit never has a larger weighted SSE than the start.
            double sse = SSE(xs, ys, ws, cur);

            // Each refinement runs nugget, then partial sill, then range, each as a 13-point scan
            // with the other two held fixed. Later steps use the values just accepted.
            for (int ref_i = 0; ref_i < refinements; ref_i++)
            {
                if (!nugFixed)
                {
                    // optimize nugget over current range/sill
                    var (bestNug, bestSseN) = ArgMinNugget(xs, ys, ws, type, nugMin, nugMax, psIit, rng);
                    if (bestSseN < sse) { nug = bestNug; sse = bestSseN; cur = new VariogramModel(type, nug, psIit, rng); }
                }

                // optimize partial sill
                var (bestPs, bestSseP) = ArgMinPartialSill(xs, ys, ws, type, psMin, psMax, nug, rng);
                if (bestSseP < sse) { psIit = bestPs; sse = bestSseP; cur = new VariogramModel(type, nug, psIit, rng); }

                // optimize range
                var (bestR, bestSseR) = ArgMinRange(xs, ys, ws, type, rMin, rMax, nug, psIit);
                if (bestSseR < sse) { rng = bestR; sse = bestSseR; cur = new VariogramModel(type, nug, psIit, rng); }

                // narrow search windows around the current optimum for next pass (if not fixed)
                if (!nugFixed)
                {
                    // With a zero nugget this window collapses to [0, 1e-6].
                    nugMin = Math.Max(0.0, nug * 0.25);
                    nugMax = Math.Min(Math.Max(nugMax, 1e-6), nug * 4 + 1e-6);
                }
                // The next pass searches [0.25x, 4x] around each accepted value, and the upper end
                // is capped by the previous upper bound. Example: range 40 with rMax 200 becomes
                // [10, 160.000001]. Lower bounds are reset rather than capped, so they can fall
                // below the previous ones.
                psMin = Math.Max(1e-6, psIit * 0.25);
                psMax = Math.Min(psMax, psIit * 4 + 1e-6);
                rMin = Math.Max(1e-6, rng * 0.25);
                rMax = Math.Min(rMax, rng * 4 + 1e-6);
            }

            return cur;
        }


        /// <summary>
        /// Scans 13 evenly spaced nuggets from nugMin to nugMax inclusive and keeps the lowest SSE.
        /// On ties the earlier, smaller value wins. If every SSE is NaN, nugMin comes back with
        /// infinite SSE, which the caller never accepts.
        /// </summary>
        private static (double nug, double sse) ArgMinNugget(List<double> xs, List<double> ys, List<double> ws,
                                 VariogramModelType type, double nugMin, double nugMax, double ps, double rng)
        {
            double best = nugMin, bestSse = double.PositiveInfinity;
            for (int i = 0; i <= 12; i++)
            {
                double t = Lerp(nugMin, nugMax, i / 12.0);
                var m = new VariogramModel(type, t, ps, rng);
                double sse = SSE(xs, ys, ws, m);
                if (sse < bestSse) { bestSse = sse; best = t; }
            }
            return (best, bestSse);
        }

        /// <summary>
        /// Same 13-point scan as ArgMinNugget, over the partial sill with nugget and range fixed.
        /// </summary>
        private static (double ps, double sse) ArgMinPartialSill(List<double> xs, List<double> ys, List<double> ws,
                                 VariogramModelType type, double psMin, double psMax, double nug, double rng)
        {
            double best = psMin, bestSse = double.PositiveInfinity;
            for (int i = 0; i <= 12; i++)
            {
                double t = Lerp(psMin, psMax, i / 12.0);
                var m = new VariogramModel(type, nug, t, rng);
                double sse = SSE(xs, ys, ws, m);
                if (sse < bestSse) { bestSse = sse; best = t; }
            }
            return (best, bestSse);
        }

        /// <summary>
        /// Same 13-point scan over the range. rMin stays at or above 1e-6, so the model constructor
        /// accepts every candidate.
        /// </summary>
        private static (double r, double sse) ArgMinRange(List<double> xs, List<double> ys, List<double> ws,
                                 VariogramModelType type, double rMin, double rMax, double nug, double ps)
        {
            double best = rMin, bestSse = double.PositiveInfinity;
            for (int i = 0; i <= 12; i++)
            {
                double t = Lerp(rMin, rMax, i / 12.0);
                var m = new VariogramModel(type, nug, ps, t);
                double sse = SSE(xs, ys, ws, m);
                if (sse < bestSse) { bestSse = sse; best = t; }
            }
            return (best, bestSse);
        }

        /// <summary>
        /// Sums pair-count-weighted squared residuals between the model γ at each bin center and
        /// that bin's experimental gamma.
        /// </summary>
        private static double SSE(List<double> xs, List<double> ys, List<double> ws, VariogramModel model)
        {
            double sse = 0.0;
            for (int i = 0; i < xs.Count; i++)
            {
                double fit = model.Semivariogram(xs[i]);
                double res = ys[i] - fit;
                sse += ws[i] * res * res;
            }
            return sse;
        }

        /// <summary>
        /// Ordinary Kriging gridding for samples (X,Y,Z) → grid[x,y].
        /// Uses a local neighborhood (defaults: 200 units radius, up to 64 nearest).
        /// Set model = stationary semivariogram (or covariance).
        /// </summary>
        internal static double[,] Grid(
            IReadOnlyList<Sample> samples,
            VariogramModel model,
            double xmin, double xmax, int nx,
            double ymin, double ymax, int ny,
            out double[,] variance,
            KrigingOptions? options = null)
        {
            options ??= new KrigingOptions();

            if (samples == null || samples.Count == 0) throw new ArgumentException("No samples");
            // Pre-build a crude grid-hash for neighbor lookup
            var grid = new double[nx, ny];
            // varg is handed back through the out parameter. Both arrays are indexed [ix, iy].
            var varg = new double[nx, ny];

            // Quick accessors
            var hash = new GridHash(samples, options.SearchRadius);
            // The hash bucket size equals the search radius. The neighbor list is reused across
            // nodes, and RadiusQuery clears it on each call.
            var neighbors = new List<int>(options.MaxNeighbors * 2);

            // Nodes include both ends. Example: nx = 11 over 0..100 gives a spacing of 10. With nx
            // = 1 the step is 0 and the single column sits at xmin.
            double dx = nx > 1 ? (xmax - xmin) / (nx - 1) : 0;
            double dy = ny > 1 ? (ymax - ymin) / (ny - 1) : 0;

            for (int ix = 0; ix < nx; ix++)
            {
                double x = xmin + ix * dx;
                for (int iy = 0; iy < ny; iy++)
                {
                    double y = ymin + iy * dy;

                    // Gather neighbors
                    hash.RadiusQuery(x, y, options.SearchRadius, neighbors);
                    // optional: cap to nearest neighbors
                    if (neighbors.Count > options.MaxNeighbors)
                    {
                        // Sorts neighbors by squared distance to the node and truncates to
                        // MaxNeighbors. List.Sort is unstable, so equidistant neighbors keep no
                        // particular order.
                        neighbors.Sort((a, b) =>
                        {
                            var ai = samples[a]; var bi = samples[b];
                            double da = (ai.X - x) * (ai.X - x) + (ai.Y - y) * (ai.Y - y);
                            double db = (bi.X - x) * (bi.X - x) + (bi.Y - y) * (bi.Y - y);
                            return da.CompareTo(db);
                        });
                        neighbors.RemoveRange(options.MaxNeighbors, neighbors.Count - options.MaxNeighbors);
                    }

                    // MinNeighbors is a double compared with an int count, so for example 2.5
                    // behaves as 3.
                    if (neighbors.Count < options.MinNeighbors)
                    {
                        grid[ix, iy] = double.NaN;
                        varg[ix, iy] = double.NaN;
                        continue;
                    }

                    // Build KS system: [C 1; 1^T 0] * [w; μ] = [c0; 1]
                    int ns = neighbors.Count;
                    // One extra unknown holds the Lagrange multiplier. The last row forces the
                    // weights to sum to 1, which keeps the estimate unbiased without a known mean.
                    int n = ns + 1;

                    var A = new double[n, n];
                    var b = new double[n];

                    // Fill the covariance block (use C instead of γ)
                    for (int i = 0; i < ns; i++)
                    {
                        var si = samples[neighbors[i]];
                        // The diagonal gets SillTotal while other entries get C(h). Two distinct
                        // samples at one location therefore get PartialSill off the diagonal. That
                        // makes their rows differ when the nugget is positive, but identical, and
                        // the system singular, when it is zero.
                        for (int j = 0; j < ns; j++)
                        {
                            var sj = samples[neighbors[j]];
                            double h = Dist(si.X, si.Y, sj.X, sj.Y);
                            // C(h): stationary covariance; ensure Cov(0) = sill
                            A[i, j] = (i == j) ? model.SillTotal : model.Covariance(h);
                        }
                        // The Lagrange constraint row/col
                        A[i, ns] = 1.0;
                        // A border of ones couples every weight to the multiplier.
                        A[ns, i] = 1.0;

                        // RHS c_i = C(||xi - x0||)
                        double hi = Dist(si.X, si.Y, x, y);
                        // The right-hand side holds the covariance from each neighbor to the node.
                        // A neighbor exactly on the node gets PartialSill, since Covariance(0)
                        // uses γ = nugget.
                        b[i] = model.Covariance(hi);
                    }
                    A[ns, ns] = 0.0;
                    // The zero corner and the right-hand side of 1 complete the sum-to-one
                    // constraint.
                    b[ns] = 1.0;

                    // Solve
                    var sol = new double[n];
                    // A near-singular system turns this node into NaN rather than throwing.
                    if (!SolveLinear(A, b, sol))
                    {
                        grid[ix, iy] = double.NaN;
                        varg[ix, iy] = double.NaN;
                        continue;
                    }

                    // Estimate z*
                    double z = 0;
                    // The estimate is the weighted sum of neighbor values. sol[ns] is the
                    // multiplier and is left out.
                    for (int i = 0; i < ns; i++) z += sol[i] * samples[neighbors[i]].Z;
                    grid[ix, iy] = z;

                    // Kriging variance: σ² = C0 − Σ_i λ_i * c_i − μ
                    // (C0 = sill at h=0)
                    double varEst = model.SillTotal;
                    // b still holds the node covariances because SolveLinear works on its own
                    // augmented copy.
                    double dot = 0;
                    for (int i = 0; i < ns; i++) dot += sol[i] * b[i];
                    double mu = sol[ns];
                    varEst = varEst - dot - mu;
                    // Clamped at 0 so rounding cannot report a negative variance.
                    varg[ix, iy] = Math.Max(0.0, varEst);
                }
            }

            variance = varg;
            return grid;
        }

        // --------- Helpers ---------
        private static bool SolveLinear(double[,] A, double[] b, double[] x)
        {
            // Builds an n×(n+1) augmented copy, leaving A and b untouched for the caller.
            int n = b.Length;
            var M = new double[n, n + 1];
            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++) M[i, j] = A[i, j];
                M[i, n] = b[i];
            }

            // Gaussian elimination with partial pivoting
            for (int k = 0; k < n; k++)
            {
                // pivot
                double max = 0; int piv = k;
                // Partial pivoting takes the largest magnitude in column k at or below row k. If
                // that best value is under 1e-15, the column is treated as zero and the system as
                // singular.
                for (int i = k; i < n; i++)
                {
                    double v = Math.Abs(M[i, k]);
                    if (v > max) { max = v; piv = i; }
                }
                if (max < 1e-15) return false;

                if (piv != k)
                {
                    // Columns left of k are already zero in both rows, so the swap starts at k.
                    for (int j = k; j <= n; j++)
                    { double t = M[k, j]; M[k, j] = M[piv, j]; M[piv, j] = t; }
                }

                // eliminate
                double diag = M[k, k];
                // Gauss-Jordan form: the pivot row is scaled to 1 and column k is cleared in every
                // other row, above and below. No back-substitution is needed, and the last column
                // ends up holding x.
                for (int j = k; j <= n; j++) M[k, j] /= diag;
                for (int i = 0; i < n; i++)
                {
                    if (i == k) continue;
                    double f = M[i, k];
                    if (Math.Abs(f) < 1e-18) continue;
                    for (int j = k; j <= n; j++) M[i, j] -= f * M[k, j];
                }
            }

            // Row i now reads x_i = M[i, n] because the left block has become the identity.
            for (int i = 0; i < n; i++) x[i] = M[i, n];
            return true;
        }

        private static double Dist(double x1, double y1, double x2, double y2)
        {
            double dx = x1 - x2, dy = y1 - y2;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private static double Lerp(double a, double b, double t) => a + (b - a) * t;

        // --------- Simple grid-hash for radius queries ---------
        private sealed class GridHash
        {
            private readonly double _cellSize;
            /// <summary>
            /// Maps integer cell coordinates to the indices of samples in that cell. Cells with no
            /// samples have no entry.
            /// </summary>
            private readonly Dictionary<(int cx, int cy), List<int>> _cells;
            private readonly IReadOnlyList<Sample> _samples;

            public GridHash(IReadOnlyList<Sample> pts, double cellSize)
            {
                _samples = pts;
                // A zero or negative radius is raised to 1e-6 so Hash never divides by zero.
                _cellSize = Math.Max(1e-6, cellSize);
                _cells = new Dictionary<(int, int), List<int>>(pts.Count);
                Build();
            }

            private void Build()
            {
                for (int i = 0; i < _samples.Count; i++)
                {
                    var s = _samples[i];
                    var key = Hash(s.X, s.Y);
                    if (!_cells.TryGetValue(key, out var list))
                    {
                        list = new List<int>(4);
                        _cells[key] = list;
                    }
                    list.Add(i);
                }
            }

            private (int cx, int cy) Hash(double x, double y)
            {
                // Floor, not truncation, keeps negative coordinates in the correct cell. Example:
                // with cell size 200, x = −50 maps to −1 and x = 50 maps to 0.
                int cx = (int)Math.Floor(x / _cellSize);
                int cy = (int)Math.Floor(y / _cellSize);
                return (cx, cy);
            }

            public void RadiusQuery(double x, double y, double radius, List<int> neighbors)
            {
                neighbors.Clear();
                // The radius is at least one cell, so span is at least 1. Example: radius 200 with
                // cell size 200 gives span 1 and a 3×3 block, which covers every point within R of
                // any position in the center cell. The cells only prefilter, and the
                // squared-distance test makes the exact cut.
                double R = Math.Max(radius, _cellSize);
                double r2 = R * R;
                int span = (int)Math.Ceiling(R / _cellSize);
                var (cx, cy) = Hash(x, y);

                for (int dx = -span; dx <= span; dx++)
                {
                    for (int dy = -span; dy <= span; dy++)
                    {
                        var key = (cx + dx, cy + dy);
                        if (!_cells.TryGetValue(key, out var list)) continue;
                        foreach (int idx in list)
                        {
                            var s = _samples[idx];
                            double ddx = s.X - x, ddy = s.Y - y;
                            if (ddx * ddx + ddy * ddy <= r2)
                                neighbors.Add(idx);
                        }
                    }
                }
            }
        }

        internal sealed class KrigingOptions
        {
            public double SearchRadius { get; set; } = 200;  // meters; set to neighborhood you want
            public int MaxNeighbors { get; set; } = 64;      // nearest-neighbor cap; adjust as needed
            /// <summary>
            /// Grid leaves a node NaN when fewer samples than this remain after the radius query
            /// and the MaxNeighbors cap.
            /// </summary>
            public double MinNeighbors { get; set; } = 2;    // below this, leave NaN
        }
    }
}
