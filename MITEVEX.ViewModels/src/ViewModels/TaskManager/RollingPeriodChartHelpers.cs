/*
 * Keeps a chart series within a rolling time window. Each update first drops points older than the
 * timestamp minus the window, then appends the new point if a value was given. Errors are logged,
 * not thrown.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;
using LiveChartsCore.Defaults;
using MITEVEX.Utilities;
using static MITEVEX.Utilities.GlobalServices;

namespace MITEVEX.ViewModels.ViewModels.TaskManager;

public static class RollingPeriodChartHelpers
{
    public static void UpdateSeries(
        ChartSeries<DateTimePoint> series,
        decimal? value,
        DateTime timestamp,
        TimeSpan window)
    {
        try
        {
            // The trim runs before the null check, so a null sample still removes old points. For
            // example, timestamp 12:05 with a 5-minute window gives a cutoff of 12:00.
            series.TrimStartBefore(timestamp - window);

            if (value is not null)
                series.Add(new DateTimePoint
                {
                    Value = (double)value.Value,
                    DateTime = timestamp
                });
        }
        catch (Exception e)
        {
            Logger.Error_UI(e, nameof(UpdateSeries));
        }
    }
}
