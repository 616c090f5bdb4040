/*
 * Builds a label for a 1D model window from a source name, an optional plot section, a line number
 * and a distance, all formatted with the current culture. A blank source is replaced by a
 * localized placeholder.
 */
using System.Globalization;
using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.UI.Plot.ModelPlot
{
    internal static class Model1dWindowLabelFormatter
    {
        public static string Format(string source, PlotSection section, int lineNumber, double distanceMeters)
        {
            var safeSource = string.IsNullOrWhiteSpace(source) ? Resources.Model1dWindow_UnknownSource : source;
            if (section is { IsSection: true })
            {
                // Section bounds are rounded to whole numbers, so From 12.4 and To 87.6 give
                // "12-88".
                var sectionLabel = string.Format(CultureInfo.CurrentCulture, "{0:0}-{1:0}", section.From, section.To);
                return string.Format(CultureInfo.CurrentCulture,
                    Resources.Model1dWindow_ProjectSectionLabelFormat, safeSource, sectionLabel, distanceMeters);
            }

            // A negative line number selects the source-only format. Zero or above puts the line
            // number into the label.
            return lineNumber < 0
                ? string.Format(CultureInfo.CurrentCulture, Resources.Model1dWindow_SourceLabelFormat, safeSource, distanceMeters)
                : string.Format(CultureInfo.CurrentCulture, Resources.Model1dWindow_ProjectLineLabelFormat,
                    safeSource, lineNumber, distanceMeters);
        }
    }
}
