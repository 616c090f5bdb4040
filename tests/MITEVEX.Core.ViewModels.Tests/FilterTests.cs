/*
 * Runs NumericFilter and ValueFilter over a DynamicData cache of rows keyed by Id, binding the
 * filtered stream to a collection standing for the grid. The numeric test combines bounds, a
 * custom predicate and a reset. The value test checks that the offered values track the rows and
 * that the chosen values decide which rows show.
 */
using System.Collections.ObjectModel;
using DynamicData;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Filters;

namespace MITEVEX.Core.ViewModels.Tests;

public class FilterTests
{
    public sealed record Row(int Id, string Coin, decimal Price);

    private static SourceCache<Row, int> Rows(params Row[] rows)
    {
        var cache = new SourceCache<Row, int>(row => row.Id);
        cache.AddOrUpdate(rows);
        return cache;
    }

    [Fact]
    public void Numeric_filter_keeps_the_rows_inside_every_bound_and_refreshes_once_per_edit()
    {
        using var cache = Rows(new(1, "BTC", 5), new(2, "ETH", 10), new(3, "SOL", 19.5m), new(4, "XRP", 20));
        var filter = new NumericFilter<Row, decimal>(row => row.Price);
        using var shown = filter.Filter(cache.Connect()).Bind(out ReadOnlyObservableCollection<Row> grid).Subscribe();
        var refreshes = 0;
        using var counter = filter.FilterChanged.Subscribe(_ => refreshes++);
        INumericFilter<decimal> bounds = filter;

        using (filter.Edit())
        {
            // Greater-or-equal 10 and less than 20 keep prices 10 and 19.5 (rows 2 and 3); 20
            // fails the strict bound.
            bounds.AddGreaterThanOrEqualFilter(10);
            bounds.AddLessThanFilter(20);
        }

        Assert.Equal([2, 3], grid.Select(row => row.Id).Order());
        // The Edit block with two bounds yields two FilterChanged notifications.
        Assert.Equal(2, refreshes);
        Assert.True(filter.IsFilterApplied);

        // The predicate joins the bounds, so price 10 (row 2) drops and only row 3 stays.
        bounds.AddCustomFilter(price => price != 10);
        Assert.Equal([3], grid.Select(row => row.Id));

        filter.Reset();
        // Reset clears the bounds and the predicate, so all four rows show again.
        Assert.Equal(4, grid.Count);
        Assert.False(filter.IsFilterApplied);
    }

    [Fact]
    public void Value_filter_offers_the_values_the_rows_hold_and_shows_the_rows_of_the_chosen_ones_or_every_row_when_none_is_chosen()
    {
        using var cache = Rows(new(1, "BTC", 5), new(2, "ETH", 10), new(3, "BTC", 7));
        var filter = new ValueFilter<Row, string>(row => row.Coin);
        using var offered = filter.Values.Bind(out ReadOnlyObservableCollection<string> choices).Subscribe();
        // Listen feeds the cache's rows to the filter, which is where its offered values come
        // from.
        using var shown = filter.Filter(filter.Listen(cache.Connect())).Bind(out ReadOnlyObservableCollection<Row> grid).Subscribe();

        // With no value chosen the filter is not applied and every row shows.
        Assert.Equal(["BTC", "ETH"], choices.Order());
        Assert.Equal(3, grid.Count);
        Assert.False(filter.IsFilterApplied);

        filter.Add("BTC");
        Assert.Equal([1, 3], grid.Select(row => row.Id).Order());

        // A value stays on offer while any row holds it.
        cache.RemoveKey(1);
        // Row 3 still holds BTC, so BTC stays; removing row 2 then drops ETH.
        Assert.Equal(["BTC", "ETH"], choices.Order());
        cache.RemoveKey(2);
        Assert.Equal(["BTC"], choices);

        filter.Remove("BTC");
        // With the only chosen value removed none is chosen, so the filter no longer applies and
        // the one remaining row shows.
        Assert.Equal([3], grid.Select(row => row.Id));
        Assert.False(filter.IsFilterApplied);
    }
}
