using OxyPlot.Axes;
using OxyPlot;
using System.Collections.Generic;
using System;
using System.Linq;

namespace TEMImager.Helper
{
    /// <summary>
    /// Creates a custom logarithmic axis that displays custom major labels.
    /// </summary>
    /// <remarks>
    /// Example:
    /// var majorLabelValues = new List<double> { 0.1, 0.3, 1, 3, 10, 30, 100, 300, 1000, 3000, 10000 };
    /// var axis = PlottingAxisHelper.CreateCustomLogarithmicColorAxis(majorLabelValues);
    /// </remarks>
    public static class PlottingAxisHelper
    {
        /// <summary>
        /// Creates a logarithmic color axis with major ticks at specified values.
        /// </summary>
        /// <param name="majorLabelValues">Values for major ticks along the axis (e.g. GenerateMajorLabelValues(1, 200))</param>
        public static CustomLogarithmicColorAxis CreateCustomLogarithmicColorAxis(List<double> majorLabelValues)
        {
            // The list is kept by reference, so later edits to it change the ticks this axis
            // reports.
            return new CustomLogarithmicColorAxis(majorLabelValues);
        }

        /// <summary>
        /// Generates a list of ticks.
        /// </summary>
        /// <returns>Returns the list including min, max and relevant ticks.</returns>
        public static List<double> GenerateMajorLabelValues(double min, double max)
        {
            // Always starts with min and ends with max, adding candidate values strictly between
            // them. For (1, 200) this gives 1, 3, 10, 30, 100, 200. If min >= max, only [min, max]
            // is returned.
            var values = new List<double>();
            double[] potentialValues = { 0.1, 0.3, 1, 3, 10, 30, 100, 300, 1000, 3000, 10000 };

            values.Add(min);

            foreach (var value in potentialValues)
            {
                if (value > min && value < max)
                    values.Add(value);
            }

            values.Add(max);
            return values;
        }

    }

    /// <summary>
    /// LogarithmicColorAxis is sometimes creating issues when displaying values, we therefore redefinine major tick values ourselves.
    /// </summary>
    /// <remarks>This class extends <see cref="LogarithmicColorAxis"/> to generate custom tick values with specified
    /// labeling and minor tick configurations.</remarks>
    public class CustomLogarithmicColorAxis : LogarithmicColorAxis
    {
        private List<double> _majorLabelValues;

        /// <summary>
        /// Initializes a new instance of the CustomLogarithmicColorAxis class with specified major label values.
        /// </summary>
        /// <param name="majorLabelValues">A list of major label values</param>
        public CustomLogarithmicColorAxis(List<double> majorLabelValues)
        {
            _majorLabelValues = majorLabelValues ?? new List<double>();
        }

        /// <summary>
        /// Gets or sets the collection of label values to display along the axis.
        /// </summary>
        public List<double> MajorLabelValues
        {
            get => _majorLabelValues;
            set => _majorLabelValues = value ?? new List<double>();
        }

        /// <summary>
        /// Provides a custom implementation of the <see cref="LogarithmicColorAxis"/> with specified major label values.
        /// Override the GetTickValues method.
        /// </summary>
        public override void GetTickValues(out IList<double> majorLabelValues, out IList<double> majorTickValues, out IList<double> minorTickValues)
        {
            majorLabelValues = _majorLabelValues;
            // Labels and ticks share one list, so every label has a tick and the reverse.
            majorTickValues = _majorLabelValues; // OxyPlot draws ticks at majorTickValues

            minorTickValues = new List<double>();
            // Minor ticks are linear steps inside each gap between adjacent majors. Between 10 and
            // 30 the range is 20, so the step is 10 and the only minor tick is 20.
            for (int i = 0; i < majorTickValues.Count - 1; i++)
            {
                double start = majorTickValues[i];
                double end = majorTickValues[i + 1];

                // Calculate the step size for the minor ticks between two major ticks
                double step = CalculateStepSize(start, end);
                double minorTick = start + step;
                // If the list is not ascending, end <= start and the loop adds nothing for that
                // pair.
                while (minorTick < end)
                {
                    minorTickValues.Add(minorTick);
                    minorTick += step;
                }
            }
        }

        /// <summary>
        /// Picks the step size from the size of the gap. A gap of 1 to 9.99 steps by 1; 1000 or
        /// more always steps by 1000.
        /// </summary>
        private double CalculateStepSize(double start, double end)
        {
            double range = end - start;

            if (range < 1)
                return 0.1;
            if (range < 10)
                return 1;
            if (range < 100)
                return 10;
            if (range < 1000)
                return 100;
            
            return 1000;
        }
    }


    /// <summary>
    /// Logarithmic axis with ticks at every decade and labels only at every n-th decade.
    /// </summary>
    /// <remarks>This class extends <see cref="LogarithmicAxis"/> to generate custom tick values with specified
    /// labeling and minor tick configurations.</remarks>
    public class CustomLogarithmicAxis : LogarithmicAxis
    {
        private readonly int _labelStep;

        public CustomLogarithmicAxis(int labelStep)
        {
            _labelStep = labelStep;

            // Keep ticks frequent enough so sparse labels remain readable.
            MajorStep = 1;
            TicklineColor = OxyColors.Gray;
            MinorTicklineColor = OxyColors.Gray;
        }

        public override void GetTickValues(
            out IList<double> majorLabelValues,
            out IList<double> majorTickValues,
            out IList<double> minorTickValues)
        {
            // Ticks fall on every whole power of ten inside the visible range; labels fall on
            // every _labelStep-th power counted from the first one. For 1 to 1e6 with step 2, the
            // labels are 1, 100 and 10000.
            var majorDecades = GenerateDecadeValues(ActualMinimum, ActualMaximum, 1).ToList();
            majorTickValues = majorDecades;

            // Show labels only at the reduced step.
            var labeledDecades = GenerateDecadeValues(ActualMinimum, ActualMaximum, _labelStep).ToList();
            majorLabelValues = labeledDecades;
            minorTickValues = GenerateMinorTickValues(ActualMinimum, ActualMaximum, majorDecades);
        }

        private static IEnumerable<double> GenerateDecadeValues(double min, double max, double step)
        {
            // Log10 is undefined for values <= 0, and a step <= 0 would never end the loop, so
            // these cases yield nothing.
            if (min <= 0 || max <= 0 || step <= 0)
                yield break;

            // Ceiling and floor keep only powers of ten inside [min, max]. For 3 to 5000 this
            // gives 10, 100 and 1000.
            double startPower = Math.Ceiling(Math.Log10(min));
            double endPower = Math.Floor(Math.Log10(max));

            for (double p = startPower; p <= endPower; p += step)
                yield return Math.Pow(10.0, p);
        }

        private static IList<double> GenerateMinorTickValues(double min, double max, IList<double> majorDecades)
        {
            if (majorDecades == null || majorDecades.Count == 0)
                return Array.Empty<double>();

            var minor = new List<double>();

            for (int i = 0; i < majorDecades.Count; i++)
            {
                double decade = majorDecades[i];
                // The last decade has no successor, so its minor ticks run up to decade*10, with
                // values above max filtered out below.
                double nextDecade = i + 1 < majorDecades.Count ? majorDecades[i + 1] : decade * 10.0;

                for (int multiplier = 2; multiplier <= 9; multiplier++)
                {
                    double value = decade * multiplier;
                    if (value >= nextDecade)
                        break;

                    // The lowest decade's minors come only from its own multiples, so
                    // partial-decade values below the first major, such as 5 when min is 3, are
                    // never generated.
                    if (value >= min && value <= max)
                        minor.Add(value);
                }
            }

            return minor;
        }
    }
}
