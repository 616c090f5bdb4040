/*
 * A chart series carrying a type, a visibility flag and a running Min and Max, which the legend
 * uses to scale the Y axis.
 */
using MITEVEX.Core.ViewModels.ViewModels.Charts;


namespace MITEVEX.ViewModels.ViewModels.Charts;


public class SwChartSeries<T> : ChartSeries<T>
{
    private decimal? _lastValue;
    public SwChartSeriesType Type { get; init; }

    public decimal? LastValue
    {
        get => _lastValue;
        // Only widens the range: values 5, 2, 9 give Min 2 and Max 9, and null changes nothing.
        set
        {
            _lastValue = value;
            if (value.HasValue && (Min == null || value < Min))
                Min = value.Value;
            if (value.HasValue && (Max == null || value > Max))
                Max = value.Value;
        }
    }

    public decimal? Min { get; private set; }
    public decimal? Max { get; private set; }

    public void ResetSeriesMetaData()
    {
        LastValue = null;
        Min = null;
        Max = null;
    }

    public bool IsVisible { get; set; } = true;
}
