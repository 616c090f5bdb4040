/*
 * Collects one backtest run into a single CSV row. SetupParameters records the run's settings as
 * name/value text. SetDailyRMultiples stores the per-day R multiples and derives the summary
 * statistics from them straight away. GetHeaderRow and GetPayload then emit matching
 * comma-separated lines in the same column order: parameters, then summary stats, then one column
 * per day. Both output methods read the three lists as they stand, so the setup calls have to come
 * first for those columns to be filled.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.Utilities.Reflection;
using System.Globalization;
using System.Reflection;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange;

public class BacktestFeedback
{
    public List<Tuple<string, string>> Parameters { get; } = new List<Tuple<string, string>>();
    public List<DailyRMultipleReturn> DailyRMultiples { get; private set; } = new List<DailyRMultipleReturn>();
    public List<SummaryStat> SummaryStats { get; } = new List<SummaryStat>();

    /// <summary>
    /// Reads every property the helper lists for the static type T and skips those marked
    /// [Browsable(false)]. BrowsableAttribute compares by its value, so any Browsable(false)
    /// attribute matches BrowsableAttribute.No. Only attributes declared directly on the property
    /// are checked, because inherit is false.
    /// </summary>
    public void SetupParameters<T>(T poco)
    {
        var pis = ReflectionHelper<T>.Instance.GetPropertyInfosList();
        foreach (var pi in pis)
        {
            if (pi.GetCustomAttributes(false).Contains(System.ComponentModel.BrowsableAttribute.No) == false)
            {
                var g = ReflectionHelper<T>.Instance.GetGetter(pi);
                var value = g.Invoke(poco);
                // Formattable values such as decimals and dates are written in the invariant
                // culture, so 1.5 stays "1.5" rather than "1,5" and does not split into an extra
                // CSV column. A null value becomes the text "null".
                string strValue = value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "null";
                Parameters.Add(new Tuple<string, string>(pi.Name, strValue));
            }
        }
    }

    public void SetDailyRMultiples(List<DailyRMultipleReturn> rMultiples)
    {
        DailyRMultiples = rMultiples;
        CalculateSummaryStats();
    }

    /// <summary>
    /// Adds twelve stats in a fixed order. The order matters because the header and the payload
    /// pair names with values only by position.
    /// </summary>
    private void CalculateSummaryStats()
    {
        SummaryStats.Add(new SummaryStat("Sum", DailyRMultiples.Sum(x => x.RMultiple)));
        // DefaultIfEmpty makes Min, Max and Mean come out as 0 for an empty list instead of
        // throwing.
        SummaryStats.Add(new SummaryStat("Min", DailyRMultiples.Select(x => x.RMultiple).DefaultIfEmpty().Min()));
        SummaryStats.Add(new SummaryStat("Max", DailyRMultiples.Select(x => x.RMultiple).DefaultIfEmpty().Max()));
        var mean = DailyRMultiples.Select(x => x.RMultiple).DefaultIfEmpty().Average();
        SummaryStats.Add(new SummaryStat("Mean", mean));
        SummaryStats.Add(new SummaryStat("Median", DailyRMultiples.Select(x => x.RMultiple).Median()));
        var sDev = DailyRMultiples.Select(x => x.RMultiple).SampleStandardDeviation();
        SummaryStats.Add(new SummaryStat("StDev", sDev));
        if (sDev == 0)
        {
            SummaryStats.Add(new SummaryStat("Sharpe", 0));
        }
        else
        {
            SummaryStats.Add(new SummaryStat("Sharpe", mean / sDev));
        }

        // Sortino uses the same mean but takes the deviation of the negative days only, so winning
        // and flat days do not count as risk. A zero deviation reports 0 instead of dividing.
        var sDevD = DailyRMultiples.Where(x => x.RMultiple < 0).Select(x => x.RMultiple).SampleStandardDeviation();
        if (sDevD == 0)
        {
            SummaryStats.Add(new SummaryStat("Sortino", 0));
        }
        else
        {
            SummaryStats.Add(new SummaryStat("Sortino", mean / sDevD));
        }      

        if (DailyRMultiples.Count() > 0)
        {
            // These are fractions of all days, not percentages: 3 winning days out of 10 gives
            // 0.3. The decimal cast keeps the integer counts from dividing down to 0.
            SummaryStats.Add(new SummaryStat("Winning %", (decimal)DailyRMultiples.Where(x => x.RMultiple > 0).Count() / DailyRMultiples.Count()));
            SummaryStats.Add(new SummaryStat("Losing %", (decimal)DailyRMultiples.Where(x => x.RMultiple < 0).Count() / DailyRMultiples.Count()));
            SummaryStats.Add(new SummaryStat("Zero %", (decimal)DailyRMultiples.Where(x => x.RMultiple == 0).Count() / DailyRMultiples.Count()));
            SummaryStats.Add(new SummaryStat("Num days", (decimal)DailyRMultiples.Count()));
        }
        else
        {
            SummaryStats.Add(new SummaryStat("Winning %", (decimal)0));
            SummaryStats.Add(new SummaryStat("Losing %", (decimal)0));
            SummaryStats.Add(new SummaryStat("Zero %", (decimal)0));
            SummaryStats.Add(new SummaryStat("Num days", (decimal)0));
        }
    }

    public string GetHeaderRow()
    {
        var parametersString = string.Join(",", Parameters.Select(x => x.Item1));
        // Dates use the current culture's default format, while GetPayload writes its values in
        // the invariant culture.
        var returnsString = string.Join(",", DailyRMultiples.Select(x => x.DateTime.ToString()));
        var summaryStatsString = string.Join(",", SummaryStats.Select(x => x.Name));
        // Joining the three already-joined parts keeps a separator even when a part is empty. For
        // example, with no parameters the line starts with a comma.
        return string.Join(",", parametersString, summaryStatsString, returnsString);
    }

    public string GetPayload()
    {
        var parametersString = string.Join(",", Parameters.Select(x => x.Item2));
        var returnsString = string.Join(",", DailyRMultiples.Select(x => Convert.ToString(x.RMultiple, CultureInfo.InvariantCulture)));
        var summaryStatsString = string.Join(",", SummaryStats.Select(x => Convert.ToString(x.Value, CultureInfo.InvariantCulture)));
        return string.Join(",", parametersString, summaryStatsString, returnsString);
    }
}
