namespace TEMImage.Shared.UI.Plot;

/// <summary>
/// Axis limits in model units; the builder converts the resistivity pair to display units before
/// use.
/// </summary>
public readonly record struct Resistivity1DAxisLimits(
  double ResistivityMin,
  double ResistivityMax,
  double DepthMin,
  double DepthMax);

/// <summary>
/// 1D model rezistivity — rezistivity vrstev, jejich tloušťky, hloubky hranic
/// a hloubkový dosah (DOI).
/// </summary>
public sealed record Resistivity1DModel(
  IReadOnlyList<double> Resistivities,
  IReadOnlyList<double> Thicknesses,
  IReadOnlyList<double> Depths,
  double DepthOfInvestigation);
