/*
 * Copies theme colors, sizes and a culture-dependent font from the Avalonia application resources
 * onto an OxyPlot model and its axes. The overload without an application does nothing when no
 * application is running. The culture comes from the localized Resources culture, or the current
 * UI culture when that is null. Colors are required, and GetColor throws when one is missing.
 * Numeric sizes are optional and leave the model's existing values when absent.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using OxyPlot;
using OxyPlot.Axes;
using TEMImage.Lang;

namespace TEMImage.Shared.UI.Plot
{
    internal static class PlotThemeStyling
    {
        public static void Apply(PlotModel model)
        {
            var app = Avalonia.Application.Current;
            if (app == null)
            {
                return;
            }

            Apply(model, app);
        }

        public static void Apply(PlotModel model, Avalonia.Application app)
        {
            var culture = Resources.Culture ?? CultureInfo.CurrentUICulture;
            Apply(model, app, culture);
        }

        internal static void Apply(
            PlotModel model, Avalonia.Application app, CultureInfo culture)
        {
            if (model == null)
                throw new System.ArgumentNullException(nameof(model));
            if (app == null)
                throw new System.ArgumentNullException(nameof(app));
            if (culture == null)
                throw new System.ArgumentNullException(nameof(culture));

            var fg = PlotThemeColors.GetColor(app, "Plot.Text");
            // Resolved once and passed to every axis, so the lookup is not repeated for each axis.
            var axisLabel = PlotThemeColors.GetColor(app, "Tick.Labels.Brush");

            model.TextColor = fg;
            model.PlotAreaBorderColor = PlotThemeColors.GetColor(app, "Plot.Border.Color");
            
            // If the key is missing or not numeric, the model keeps its current border thickness.
            if (TryGetDouble(app, "Plot.Border.Thickness", out var plotBorderThickness)) 
                model.PlotAreaBorderThickness = new OxyThickness(plotBorderThickness);

            if (TryGetDouble(app, "Plot.DefaultFontSize", out var defaultFont)) 
                model.DefaultFontSize = defaultFont;

            // A null or empty font name leaves DefaultFont unchanged.
            var font = PlotFontFamilyResolver.Resolve(culture);
            if (font != null && font.Length > 0)
            {
                model.DefaultFont = font;
            }

            // Style all axes with the tick label color and the plot border thickness
            // as axis line thickness, overriding any explicit TextColor set by plot creators
            foreach (var axis in model.Axes)
            {
                // Reads the thickness after it may have been set above; a uniform border resource
                // of 1.5 gives every axis a 1.5 axis line.
                Apply(axis, app, axisLabel, model.PlotAreaBorderThickness.Left);
            }
        }

        public static void Apply(Axis axis, Avalonia.Application app, OxyColor? axisLabelColor = null, double? axisLineThickness = null)
        {

            if (axis == null)
                throw new System.ArgumentNullException(nameof(axis));
            if (app == null)
                throw new System.ArgumentNullException(nameof(app));

            // When called without a color, the tick label color is resolved here.
            var axisLabel = axisLabelColor ?? PlotThemeColors.GetColor(app, "Tick.Labels.Brush");
            var axisLine = PlotThemeColors.GetColor(app, "Plot.Axis.Line");

            axis.TextColor = axisLabel;
            axis.TitleColor = axisLabel;
            axis.AxislineColor = axisLine;
            // Tick lines use the label color, not the axis line color.
            axis.TicklineColor = axisLabel;

            axis.MajorGridlineColor = PlotThemeColors.GetColor(app, "Plot.Grid.Major");
            axis.MinorGridlineColor = PlotThemeColors.GetColor(app, "Plot.Grid.Minor");

            if (TryGetDouble(app, "Plot.Axis.Label.FontSize", out var labelFontSize))
            {
                axis.FontSize = labelFontSize;
                axis.TitleFontSize = labelFontSize;
            }
            
            // A null, NaN or infinite thickness keeps the axis's own value.
            if (axisLineThickness != null && double.IsFinite(axisLineThickness.Value))
            {
                axis.AxislineThickness = axisLineThickness.Value;
            }
            
            // Only positive tick sizes are replaced, so ticks turned off with size 0 stay off.
            if (axis.MajorTickSize > 0 && TryGetDouble(app, "Plot.Axis.MajorTickSize", out var majorTickSize)) 
                axis.MajorTickSize = majorTickSize;
            if (axis.MinorTickSize > 0  && TryGetDouble(app, "Plot.Axis.MinorTickSize", out var minorTickSize)) 
                axis.MinorTickSize = minorTickSize;
        }

        /// <summary>
        /// Accepts double, float and int resources; a Thickness gives its Left value. Strings are
        /// parsed with the invariant culture, so "12.5" works whatever the UI culture is. Any other
        /// value, or a missing key, returns false with 0.
        /// </summary>
        internal static bool TryGetDouble(Avalonia.Application app, string resourceKey, out double value)
        {
            if (app.TryGetResource(resourceKey, app.ActualThemeVariant, out var raw))
            {
                switch (raw)
                {
                    case double d:
                        value = d;
                        return true;
                    case float f:
                        value = f;
                        return true;
                    case int i:
                        value = i;
                        return true;
                    case Thickness t:
                        value = t.Left;
                        return true;
                    case string s when double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                        value = parsed;
                        return true;
                }
            }

            value = 0;
            return false;
        }
    }
}
