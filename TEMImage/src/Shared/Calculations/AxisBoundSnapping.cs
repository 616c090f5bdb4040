using System;

namespace TEMImage.Shared.Calculations;

/// <summary>
/// Power-of-ten snapping helpers for axis bounds.
/// </summary>
public static class AxisBoundSnapping {
  private const double ExtraUpperDecadeMantissaThreshold = 6.0;

  /// <summary>
  /// Non-finite and non-positive values pass through unchanged, because the log is undefined there.
  /// Example: 350 gives 100.
  /// </summary>
  public static double SnapDownToDecade(double value) {
    if (!double.IsFinite(value) || value <= 0.0)
      return value;

    return Math.Pow(10.0, Math.Floor(Math.Log10(value)));
  }

  /// <param name="promoteWhenMantissaGreaterThanSix">
  /// When true, the result is lifted an extra order of magnitude if the raw value's
  /// mantissa is greater than 6.
  /// </param>
  public static double SnapUpToDecade(double value, bool promoteWhenMantissaGreaterThanSix = false) {
    // Exact powers of ten stay put: 1000 gives 1000, while 350 gives 1000.
    if (!double.IsFinite(value) || value <= 0.0)
      return value;

    double logArbPart = Math.Log10(value);
    double snapped = Math.Pow(10.0, Math.Ceiling(logArbPart));
    if (!promoteWhenMantissaGreaterThanSix) {
      return snapped;
    }

    // Example with promotion on: 700 has mantissa 7 and gives 10000; 500 has mantissa 5 and stays
    // 1000. A mantissa of exactly 6 is not promoted.
    double mantissa = value / Math.Pow(10.0, Math.Floor(logArbPart));   // 1 <= mantissa < 10
    return mantissa > ExtraUpperDecadeMantissaThreshold ? snapped * 10.0 : snapped;
  }
}
