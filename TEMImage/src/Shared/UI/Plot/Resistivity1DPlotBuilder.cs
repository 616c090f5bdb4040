using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using TEMImage.Shared.Calculations;
using TEMImage.Shared.Localization;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.UI.Plot;

/// <summary>
///   Vrací instanci <see cref="PlotModel"/> rezistivity se zaokrouhlenými
///   logaritmickými hranicemi osy X a lineární osou hloubky měřenou od
///   zemského povrchu směrem dolů. Obsahuje i výpočty mezí os.
/// </summary>
public static class Resistivity1DPlotBuilder
{
  /// <summary>
  /// Significant digits kept when rounding the converted display range for the X axis.
  /// </summary>
  private const int AxisSignificantDigits = 12;

  public static readonly OxyColor DefaultModelColor = OxyColors.Black;
  private static readonly OxyColor DepthOfInvestigationColor = OxyColors.Red;

  /// <summary>
  ///   Jeden model s barvou a volitelným popiskem pro graf s více modely.
  /// </summary>
  public readonly record struct Resistivity1DSeries(
    Resistivity1DModel Model,
    OxyColor Color,
    string? Label);

  public static PlotModel Build(Resistivity1DModel model, Resistivity1DAxisLimits limits,
                                OxyColor? modelColor = null, ModelUnit unit = ModelUnit.Resistivity)
  {
    (double minRes, double maxRes) = ModelUnitConversion.ToDisplayRangeRounded(
      limits.ResistivityMin, limits.ResistivityMax, unit, AxisSignificantDigits);
    var plot = CreatePlot(minRes, maxRes, limits, unit);
    // The DOI label sits 15% right of the axis minimum, so on the log axis it stays just inside
    // the left edge.
    AddModelSeries(plot, model, unit, modelColor ?? DefaultModelColor, DepthOfInvestigationColor,
                   label: null, showDoiLabel: true, doiLabelX: minRes * 1.15);

    return plot;
  }

  /// <summary>
  ///   Vykreslí více modelů do jednoho grafu, každý vlastní barvou a s popiskem.
  /// </summary>
  public static PlotModel Build(
    IReadOnlyList<Resistivity1DSeries> series, Resistivity1DAxisLimits limits,
    ModelUnit unit = ModelUnit.Resistivity)
  {
    (double minRes, double maxRes) = ModelUnitConversion.ToDisplayRangeRounded(
      limits.ResistivityMin, limits.ResistivityMax, unit, AxisSignificantDigits);
    var plot = CreatePlot(minRes, maxRes, limits, unit);

    // Each model uses its own color for the DOI line too, and no DOI label is drawn so labels of
    // several models do not overlap.
    foreach ((Resistivity1DModel model, OxyColor color, string? label) in series)
      AddModelSeries(plot, model, unit, color, color, label, showDoiLabel: false, doiLabelX: 0);

    return plot;
  }

  /// <summary>
  ///  Konfiguruje OxyPlot <see cref="PlotModel"/> s logaritmickou osou X a osou hloubky.
  /// </summary>
  private static PlotModel CreatePlot(double displayMin, double displayMax, Resistivity1DAxisLimits limits,
                                      ModelUnit unit)
  {
    var plot = new PlotModel
    {
      Axes =
      {
        new LogarithmicAxis
        {
          // The X axis is logarithmic, so both display limits must be positive.
          Position      = AxisPosition.Bottom,
          Title         = ModelUnitLabels.AxisTitle(unit),
          Minimum       = displayMin,
          Maximum       = displayMax,
          MajorGridlineStyle = LineStyle.Solid,
        },
        new LinearAxis
        {
          Position      = AxisPosition.Left,
          Title         = Lang.Resources.ModelPlot_DepthM,
          StartPosition = 1,
          EndPosition   = 0,
          Minimum       = limits.DepthMin,
          Maximum       = limits.DepthMax,
          MajorGridlineStyle = LineStyle.Solid,
        },
      },
    };

    return plot;
  }

  /// <summary>
  ///   Přidá schodovitou křivku modelu a případně čáru DOI s popiskem.
  /// </summary>
  private static void AddModelSeries(
    PlotModel plot, Resistivity1DModel model, ModelUnit unit, OxyColor modelColor,
    OxyColor doiColor, string? label, bool showDoiLabel, double doiLabelX)
  {
    var series = new LineSeries
    {
      Color = modelColor,
      Title = label,
    };

    IReadOnlyList<double> boundaries = ResolveBoundaries(model);
    double planeTop = 0;

    // Layer count follows the resistivities; layers beyond the known boundaries are drawn with a
    // synthetic thickness.
    for (int i = 0; i < model.Resistivities.Count; i++)
    {
      double val = ModelUnitConversion.ToDisplay(model.Resistivities[i], unit);
      // Boundaries 10 and 30 with three layers: the last layer ends at 30 + 7.5 = 37.5.
      double last = i < boundaries.Count ? boundaries[i] : planeTop + LastLayerExtension(boundaries);

      // Two points per layer at the same value form a vertical step; the next layer starts at this
      // layer's bottom, making the horizontal jump.
      series.Points.Add(new DataPoint(val, planeTop));
      series.Points.Add(new DataPoint(val, last));
      planeTop = last;
    }

    plot.Series.Add(series);

    // A zero or negative DOI means none is known, so no line is drawn.
    if (model.DepthOfInvestigation > 0)
    {
      plot.Annotations.Add(new LineAnnotation
      {
        Type = LineAnnotationType.Horizontal,
        Y    = model.DepthOfInvestigation,
        Color = doiColor,
        LineStyle = LineStyle.Dash,
      });

      if (showDoiLabel)
      {
        plot.Annotations.Add(new TextAnnotation
        {
          Text              = $"DOI: {model.DepthOfInvestigation:0.##} m",
          TextPosition      = new DataPoint(doiLabelX, model.DepthOfInvestigation),
          TextColor         = OxyColors.Red,
          Background        = OxyColors.Transparent,
          Stroke            = OxyColors.Transparent,
          TextHorizontalAlignment = HorizontalAlignment.Left,
        });
      }
    }
  }

  /// <summary>
  ///   Meze os rezistivity a hloubky pro jeden model.
  /// </summary>
  public static Resistivity1DAxisLimits ComputeLimits(Resistivity1DModel model)
    => ComputeLimits([model]);

  /// <summary>
  ///   Výpočet mezí os ze všech zadaných modelů.
  /// </summary>
  public static Resistivity1DAxisLimits ComputeLimits(IEnumerable<Resistivity1DModel> models)
  {
    // Avoids enumerating the sequence twice; a list is reused as is.
    IReadOnlyList<Resistivity1DModel> list = models as IReadOnlyList<Resistivity1DModel> ??
                                             models.ToList();

    // Rezistivita: dekádové hranice nejmenší a největší kladné hodnoty ze všech modelů.
    double minRes = 1;
    // Default range 1 to 10 when no model has a positive resistivity, since the log axis cannot
    // show zero or negatives.
    double maxRes = 10;
    var vals = list.SelectMany(m => m.Resistivities).Where(r => r > 0).ToList();
    if (vals.Count > 0)
    {
      // Floor and ceiling of log10 snap to whole decades: values 3 to 450 give 1 to 1000.
      minRes = Math.Pow(10, Math.Floor(Math.Log10(vals.Min())));
      maxRes = Math.Pow(10, Math.Ceiling(Math.Log10(vals.Max())));
      // All values on one exact power of ten give equal limits; widening by a decade each way
      // keeps the axis non-empty.
      if (maxRes <= minRes)
      {
        minRes /= 10;
        maxRes *= 10;
      }
    }

    // Hloubka: nejhlubší dno modelu nebo DOI ze všech modelů.
    double depthMax = list.Count > 0
      ? list.Max(m => Math.Max(ComputeModelBottom(m), m.DepthOfInvestigation))
      : 1;

    // Keeps the depth axis non-empty when models have no layers, no depth and no DOI.
    if (depthMax <= 0)
      depthMax = 1;

    return new Resistivity1DAxisLimits(minRes, maxRes, DepthMin: 0, depthMax);
  }

  /// <summary>
  /// Mirrors the boundary walk in AddModelSeries so the axis fits the drawn bottom, including the
  /// synthetic last layer.
  /// </summary>
  private static double ComputeModelBottom(Resistivity1DModel model)
  {
    IReadOnlyList<double> boundaries = ResolveBoundaries(model);
    double planeTop = 0;
    // A model with no resistivities has bottom 0.
    double last = 0;

    for (int i = 0; i < model.Resistivities.Count; i++)
    {
      last = i < boundaries.Count ? boundaries[i] : planeTop + LastLayerExtension(boundaries);
      planeTop = last;
    }

    return last;
  }

  // Zadané hloubky hranic mají přednost; jinak se dopočítají součtem tlouštěk.
  private static IReadOnlyList<double> ResolveBoundaries(Resistivity1DModel model)
  {
    // A null or empty Depths list falls back to the thicknesses.
    if (model.Depths is { Count: > 0 })
      return model.Depths;

    // Running sum of thicknesses: 5, 10, 20 gives boundaries 5, 15, 35.
    var depths = new List<double>(model.Thicknesses.Count);
    double level = 0;

    foreach (double t in model.Thicknesses)
    {
      level += t;
      depths.Add(level);
    }

    return depths;
  }

  // Vykreslená tloušťka poslední vrstvy: čtvrtina hloubky poslední hranice, jinak 1.
  private static double LastLayerExtension(IReadOnlyList<double> boundaries)
    => boundaries.Count > 0 ? boundaries[^1] * 0.25 : 1.0;
}
