using System;

namespace TEMImage.Features.MeanResistivityMaps.Domain.Interpolation {
    /// <summary>
    /// Inverse Distance Weighting (IDW) interpolation with configurable
    /// power and search radius. Skips NaN values, uses a sample's value
    /// directly where it coincides with a grid cell centre,
    /// and provides a grid-based evaluation method.
    /// </summary>
    internal static class InverseDistanceWeighting {
        /// <summary>
        /// Computes an IDW grid over the given domain.
        /// </summary>
        /// <param name="xs">X coordinates of sample points.</param>
        /// <param name="ys">Y coordinates of sample points.</param>
        /// <param name="zs">Z values at sample points (may contain NaN).</param>
        /// <param name="xmin">Grid origin X.</param>
        /// <param name="xmax">Grid end X.</param>
        /// <param name="nx">Number of grid points along X.</param>
        /// <param name="ymin">Grid origin Y.</param>
        /// <param name="ymax">Grid end Y.</param>
        /// <param name="ny">Number of grid points along Y.</param>
        /// <param name="power">Distance decay exponent (default 2.0).</param>
        /// <param name="radius">Search radius; points beyond this are ignored.</param>
        /// <param name="minPoints">Minimum number of finite samples required.</param>
        /// <returns>2D grid of interpolated values.</returns>
        internal static double[,] IdwGrid(
            double[] xs, double[] ys, double[] zs,
            double xmin, double xmax, int nx,
            double ymin, double ymax, int ny,
            double power = 2.0,
            double radius = double.PositiveInfinity,
            int minPoints = 1) {
            
            if (xs.Length != ys.Length || xs.Length != zs.Length) {
                throw new ArgumentException("xs, ys, zs must have same length.");
            }

            // Cells start as NaN so any cell never assigned below reads as "no estimate" rather
            // than zero.
            double[,] grid = new double[ny, nx];
            for (int j = 0; j < ny; j++) {
                for (int i = 0; i < nx; i++) {
                    grid[j, i] = double.NaN;
                }
            }

            // Cell-centred grid: nx cells span the extent, so each node sits half a cell in. For
            // xmin=0, xmax=100, nx=10, dx is 10 and the first centre is at 5.
            double dx = (xmax - xmin) / nx;
            double dy = (ymax - ymin) / ny;
            // Squared radius lets the loop compare squared distances and skip a square root per
            // sample; infinity stays infinity.
            double r2 = double.IsInfinity(radius) ? double.PositiveInfinity : radius * radius;

            for (int j = 0; j < ny; j++) {
                double gy = ymin + (j + 0.5) * dy;
                for (int i = 0; i < nx; i++) {
                    double gx = xmin + (i + 0.5) * dx;

                    double num = 0.0;
                    double den = 0.0;
                    int count = 0;

                    for (int k = 0; k < xs.Length; k++) {
                        double zk = zs[k];
                        if (double.IsNaN(zk)) {
                            continue;
                        }

                        double vx = xs[k] - gx;
                        double vy = ys[k] - gy;
                        double dist2 = vx * vx + vy * vy;

                        // A sample exactly on the centre would give an infinite weight, so its
                        // value is taken outright and the remaining samples are ignored, even ones
                        // nearer in index order.
                        if (dist2 == 0.0) {
                            num = zk;
                            den = 1.0;
                            count = 1;
                            break;
                        }

                        if (dist2 <= r2) {
                            // Weight is d^-power computed from d squared, so the exponent is
                            // halved. With power 2 and d=4, dist2 is 16 and w is 1/16.
                            double w = 1.0 / Math.Pow(dist2, power / 2.0);
                            num += w * zk;
                            den += w;
                            count++;
                        }
                    }

                    // Too few samples inside the radius, or none at all, leave the cell NaN
                    // instead of an average of nothing.
                    grid[j, i] = (count >= minPoints && den > 0.0) ? (num / den) : double.NaN;
                }
            }

            // Transpose to [NX, NY] layout
            double[,] result = new double[nx, ny];
            // Computed as [ny, nx] but returned as [nx, ny], the same layout the kriging grid
            // uses.
            for (int j = 0; j < ny; j++) {
                for (int i = 0; i < nx; i++) {
                    result[i, j] = grid[j, i];
                }
            }
            return result;
        }
    }
}
