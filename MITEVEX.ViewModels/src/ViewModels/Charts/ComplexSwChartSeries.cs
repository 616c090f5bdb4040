/*
 * Groups several date-time chart series under one series with its own type, name and id. The child
 * series sit in a private list that callers can replace, extend, prune by name or read as a copy.
 */
using LiveChartsCore.Defaults;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MITEVEX.ViewModels.ViewModels.Charts;

public class ComplexSwChartSeries : SwChartSeries<DateTimePoint>
{
    private readonly List<SwChartSeries<DateTimePoint>> _chartSeriesCollection = [];

    public ComplexSwChartSeries(SwChartSeriesType type, string name, int seriesId)
    {
        Type = type;
        Name = name;
        SeriesId = seriesId;
    }

    public void SetSeriesCollectionTo(List<SwChartSeries<DateTimePoint>> seriesCollection)
    {
        ClearSeriesCollection();
        _chartSeriesCollection.AddRange(seriesCollection);
    }

    /// <summary>
    /// Adds nothing when a stored series already has a name equal to the name argument.
    /// </summary>
    public void AddDistinctSeriesToCollection(SwChartSeries<DateTimePoint> series, string name)
    {
        if (!_chartSeriesCollection.Any(seriesInCollection => seriesInCollection.Name == name))
        {
            _chartSeriesCollection.Add(series);
        }
    }

    public void RemoveAllExcept(IEnumerable<string> names)
    {
        // A null name counts as an empty string, so such a series stays only if names holds an
        // empty string.
        _chartSeriesCollection.RemoveAll(order => !names.Contains(order.Name ?? ""));
    }

    public void ClearSeriesCollection()
    {
        _chartSeriesCollection.Clear();
    }

    public List<SwChartSeries<DateTimePoint>> GetSeriesCollection()
    {
        return _chartSeriesCollection.ToList();
    }
}
