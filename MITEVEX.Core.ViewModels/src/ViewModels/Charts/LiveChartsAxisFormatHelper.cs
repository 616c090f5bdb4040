/*
 * Builds axis label functions for LiveCharts. Each returned function catches any exception and
 * returns "n/a".
 */
using LiveChartsCore;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Core.ViewModels.ViewModels.Charts;

public static class LiveChartsAxisFormatHelper
{
    public static Func<double, string> GetDefaultXAxisLabeler(string? dateFormat = null)
    {
        // This is captured per labeler and shared across all its calls, so a label depends on the
        // value labeled just before it.
        DateTime? lastDate = null;
        return value =>
        {
            try
            {
                // With a fixed format, lastDate is never updated.
                if (dateFormat != null)
                {
                    return LiveCharts.AsDate(value).ToString(dateFormat);
                }

                var date = LiveCharts.AsDate(value);

                // The first label, and any label in a new year, uses month plus year. In the same
                // year as the previous value, a different day gives "dd MMM" and the same day
                // gives "HH:mm:ss".
                var dateLabel = lastDate is not null && date.Year == lastDate.Value.Year
                    ? (date.Date == lastDate.Value.Date
                        ? date.ToString("HH:mm:ss")
                        : date.ToString("dd MMM"))
                    : date.ToString("MMM \"'\"yy");
                lastDate = date;

                return dateLabel;
            }
            catch
            {
                return "n/a";
            }
        };
    }

    public static Func<double, string> GetDefaultYAxisLabeler(decimal? stepSize = null, bool useAbsoluteValue = true, decimal? multiplier = null)
    {
        return (value) =>
        {
            try
            {
                // The multiplier scales both the double and the decimal copy. For example, 0.5
                // with a multiplier of 100 becomes 50.
                var valueBeforeRounding = (decimal)value;
                if (multiplier != null)
                {
                    value *= (double)multiplier;
                    valueBeforeRounding *= (decimal)multiplier;
                }

                // Without stepSize, the value's own decimal count is used, with 0 replaced by 2.
                // With stepSize, the step size's decimal count is used.
                var decimals = stepSize == null ? NumberUtils.GetDecimals(valueBeforeRounding) switch
                {
                    0 => 2,
                    var d => d
                } : NumberUtils.GetDecimals(stepSize.Value);

                // By default the sign is dropped, so -50 is labeled the same as 50.
                var valueAsDecimal = useAbsoluteValue ? Math.Round((decimal)Math.Abs(value), decimals) : Math.Round((decimal)value, decimals);

                return NumberUtils.AbbreviateNumber(valueAsDecimal, decimals);
            }
            catch
            {
                return "n/a";
            }
        };
    }
}
