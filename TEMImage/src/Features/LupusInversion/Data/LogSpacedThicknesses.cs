/*
 * Splits a depth range into nLayer-1 thicknesses that grow geometrically from firstLayer and sum
 * to maxDepth at two decimals. The growth ratio is bracketed, then bisected on the geometric
 * series sum. The series is then rescaled, rounded and made non-decreasing, and the last layer
 * absorbs the rounding remainder.
 */
using System.Text.Json;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Data;

public class LogSpacedThicknesses
{
  public static double[] LogThkMod(int nLayer, double maxDepth, double firstLayer)
  {
    int n = nLayer - 1;

    double SumFor(double s)
    {
      // A ratio of 1 would make the closed form 0/0, so n equal layers are summed instead.
      if (Math.Abs(s - 1.0) < 1e-12)
        return firstLayer * n;

      double t = Math.Pow(s, n);
      return firstLayer * (t - 1.0) / (s - 1.0);
    }

    if (n <= 0 || maxDepth <= 0.0)
      return Array.Empty<double>();
    if (firstLayer <= 0.0)
      firstLayer = Math.Max(0.001, maxDepth / (n * 100.0));

    // Capping firstLayer at maxDepth/n keeps the ratio at least 1. For example, with maxDepth 100
    // and n 4, the cap is 25.
    double smax = maxDepth / n;
    if (firstLayer > smax)
      firstLayer = smax;

    double lo = 1.0;
    double hi = 1.0;

    // Raises hi by 20% per step, at most 200 times, until the series reaches maxDepth.
    for (int i = 0; i < 200 && SumFor(hi) < maxDepth; i++, hi *= 1.2) { }

    for (int i = 0; i < 100; i++)
    {
      double mid = 0.5 * (lo + hi);
      double val = SumFor(mid);
      if (val >= maxDepth) hi = mid;
      else lo = mid;
      if (Math.Abs(val - maxDepth) <= 1e-10 * Math.Max(1.0, maxDepth))
        break;
    }

    double s = hi;

    var thk = new List<double>(n);
    double sum = 0.0;
    for (int k = 0; k < n; k++)
    {
      double v = firstLayer * Math.Pow(s, k);
      thk.Add(v);
      sum += v;
    }

    double scale = maxDepth / sum;
    for (int k = 0; k < n; k++)
      thk[k] = Math.Round(thk[k] * scale, 2, MidpointRounding.AwayFromZero);

    double diff = Math.Round(maxDepth - thk.Sum(), 2, MidpointRounding.AwayFromZero);
    thk[n - 1] = Math.Round(thk[n - 1] + diff, 2, MidpointRounding.AwayFromZero);

    // Forcing the layers to be non-decreasing can change the sum, so the last-layer correction is
    // repeated.
    for (int k = 1; k < n; k++)
      if (thk[k] < thk[k - 1]) thk[k] = thk[k - 1];

    diff = Math.Round(maxDepth - thk.Sum(), 2, MidpointRounding.AwayFromZero);
    thk[n - 1] = Math.Round(thk[n - 1] + diff, 2, MidpointRounding.AwayFromZero);

    return thk.ToArray();
  }
}
