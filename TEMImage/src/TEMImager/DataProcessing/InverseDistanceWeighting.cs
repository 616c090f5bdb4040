using System;

namespace TEMImager.DataProcessing
{
    /// <summary>
    /// Grids scattered points onto cell centers by inverse-distance weighting; output is indexed
    /// [x, y] and cells that fail the neighbor rules stay NaN.
    /// </summary>
    internal static class InverseDistanceWeighting
    {
        /// <summary>
        /// IDW on an irregular set of points, mapped to a regular grid.
        /// Returns Z with shape [nx, ny] so Z[x, y] can be read directly.
        /// NaNs mark cells with no neighbors.
        /// 
        /// power: distance decay exponent (2.0 = classic IDW)
        /// radius: neighbor search radius (maps units). Use Inf to disable.
        /// minPoints: require at least this many neighbors; else NaN.
        /// </summary>
        internal static double[,] IdwGrid(
            double[] xs, double[] ys, double[] zs,
            double xmin, double xmax, int nx,
            double ymin, double ymax, int ny,
            double power = 2.0,
            double radius = double.PositiveInfinity,
            int minPoints = 1)
        {
            // Only the lengths are checked; empty arrays are accepted and yield an all-NaN grid.
            if (xs.Length != ys.Length || xs.Length != zs.Length)
                throw new ArgumentException("xs, ys, zs must have same length.");

            // We build values in y-major layout internally (ny rows, nx cols),
            // then transpose to [nx, ny] at the end for your desired shape.
            var tmpYx = new double[ny, nx];
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    tmpYx[j, i] = double.NaN;

            // grid steps (cell centers)
            double dx = (xmax - xmin) / nx;
            // Cells are (max - min) / n wide and values sit at cell centers, so the domain passed
            // in is the outer cell edges, not the first and last centers.
            double dy = (ymax - ymin) / ny;

            // precompute squared radius if finite
            double r2 = double.IsInfinity(radius) ? double.PositiveInfinity : radius * radius;

            for (int j = 0; j < ny; j++)
            {
                // Cell j's center is half a step in from the lower edge, e.g. ymin 0, ymax 100, ny
                // 4 gives centers 12.5, 37.5, 62.5, 87.5.
                double yc = ymin + (j + 0.5) * dy;
                for (int i = 0; i < nx; i++)
                {
                    double xc = xmin + (i + 0.5) * dx;

                    double num = 0.0;
                    double den = 0.0;
                    int count = 0;

                    for (int k = 0; k < xs.Length; k++)
                    {
                        double zk = zs[k];
                        // NaN samples neither contribute weight nor count toward minPoints.
                        if (double.IsNaN(zk)) continue; // skip NaN sources

                        double ddx = xs[k] - xc;
                        double ddy = ys[k] - yc;
                        double d2 = ddx * ddx + ddy * ddy;

                        // exact hit
                        if (d2 == 0.0)
                        {
                            // A sample exactly on a center would make the weight infinite, so that
                            // value replaces everything gathered so far and satisfies any
                            // minPoints of 1.
                            num = zk; den = 1.0; count = 1;
                            break;
                        }

                        // Points at exactly the radius are still included.
                        if (d2 <= r2)
                        {
                            // distance^power = (d2)^(power/2)
                            double wgt = 1.0 / Math.Pow(d2, power / 2.0);
                            num += wgt * zk;
                            den += wgt;
                            count++;
                        }
                    }

                    // The den check keeps a NaN out of cells where weights underflowed to zero.
                    if (count >= minPoints && den > 0.0)
                        tmpYx[j, i] = num / den;
                    else
                        tmpYx[j, i] = double.NaN; // empty cell
                }
            }

            // transpose to [nx, ny] so Z[x, y] works
            var Z = new double[nx, ny];
            for (int j = 0; j < ny; j++)
                for (int i = 0; i < nx; i++)
                    Z[i, j] = tmpYx[j, i];

            return Z;
        }
    }
}
