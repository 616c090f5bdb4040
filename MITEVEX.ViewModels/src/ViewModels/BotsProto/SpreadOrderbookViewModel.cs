/*
 * Keeps a fixed pool of row view models for each side of a spread order book and refreshes them in
 * place from snapshots. Changing a side's display depth resizes its pool and replays the last
 * snapshot, so new rows fill at once. Clear hides every row and drops the stored snapshot, so
 * later depth changes don't bring old data back. Progress bars on both sides share one scale, set
 * by the largest cumulative size among the rows actually shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.EngineModels.Algos.Bots;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class SpreadOrderbookViewModel : ObservableObject
{
    public ObservableCollection<SpreadOrderbookLevelViewModel> Offers { get; } = [];
    public ObservableCollection<SpreadOrderbookLevelViewModel> Bids { get; } = [];

    [ObservableProperty]
    public partial decimal? SpreadInBps { get; private set; }

    [ObservableProperty]
    public partial string QtyCurrency { get; set; } = "";

    [ObservableProperty]
    public partial int OffersDisplayDepth { get; set; }

    [ObservableProperty]
    public partial int BidsDisplayDepth { get; set; }

    private SpreadOrderbookSnapshot? _lastSnapshot;

    public void Update(SpreadOrderbookSnapshot snapshot)
    {
        _lastSnapshot = snapshot;

        var maxTotal = 0m;

        // Only entries that have a row count toward the scale, so deeper hidden levels can't
        // shrink the bars. With two offer rows and offer totals 5, 10, 40 plus one bid total of 8,
        // maxTotal is 10.
        for (var i = 0; i < snapshot.AscendingOrderedOffers.Count && i < Offers.Count; i++)
            maxTotal = Math.Max(maxTotal, snapshot.AscendingOrderedOffers[i].CumulativeSizeInUserCurrency);

        for (var i = 0; i < snapshot.DescendingOrderedBids.Count && i < Bids.Count; i++)
            maxTotal = Math.Max(maxTotal, snapshot.DescendingOrderedBids[i].CumulativeSizeInUserCurrency);

        // Offers render top-to-bottom: highest at top, lowest just above the spread bar → fill from bottom up.
        ApplySide(Offers, snapshot.AscendingOrderedOffers, maxTotal, fillFromBottom: true);
        ApplySide(Bids, snapshot.DescendingOrderedBids, maxTotal, fillFromBottom: false);

        // Best offer minus best bid, e.g. 12 − 7 = 5 bps; null when either side is empty.
        SpreadInBps = snapshot.AscendingOrderedOffers.Count > 0 && snapshot.DescendingOrderedBids.Count > 0
            ? snapshot.AscendingOrderedOffers[0].SpreadPriceInBps - snapshot.DescendingOrderedBids[0].SpreadPriceInBps
            : null;
    }

    private const int MaxDisplayDepth = 15;

    partial void OnOffersDisplayDepthChanged(int value) => ApplyDisplayDepth(Offers, value);

    partial void OnBidsDisplayDepthChanged(int value) => ApplyDisplayDepth(Bids, value);

    private void ApplyDisplayDepth(ObservableCollection<SpreadOrderbookLevelViewModel> rows, int depth)
    {
        // A negative depth becomes 0 and removes every row; 20 becomes 15.
        depth = Math.Clamp(depth, 0, MaxDisplayDepth);

        while (rows.Count > depth)
            rows.RemoveAt(rows.Count - 1);

        while (rows.Count < depth)
            rows.Add(new SpreadOrderbookLevelViewModel());

        // New rows start with IsVisible false, so this refill is what shows them.
        if (_lastSnapshot != null)
            Update(_lastSnapshot);
    }

    public void Clear()
    {
        _lastSnapshot = null;

        foreach (var row in Offers)
            row.IsVisible = false;

        foreach (var row in Bids)
            row.IsVisible = false;

        SpreadInBps = null;
    }

    private static void ApplySide(ObservableCollection<SpreadOrderbookLevelViewModel> rows,
        List<SpreadOrderbookEntry> entries, decimal maxTotal, bool fillFromBottom)
    {
        for (var i = 0; i < rows.Count; i++)
        {
            // With fillFromBottom, entry 0 (the best offer) lands in the last row: with 3 rows, i
            // = 0 maps to index 2.
            var row = rows[fillFromBottom ? rows.Count - 1 - i : i];

            if (i >= entries.Count)
            {
                row.IsVisible = false;
                continue;
            }

            var entry = entries[i];
            row.PriceInBps = entry.SpreadPriceInBps;
            row.Size = entry.SizeInUserCurrency;
            row.Total = entry.CumulativeSizeInUserCurrency;
            // Gives a 0 to 1 fraction, e.g. 5 / 10 = 0.5; a zero maxTotal yields 0 instead of
            // dividing by zero.
            row.Progress = maxTotal > 0 ? (double)(entry.CumulativeSizeInUserCurrency / maxTotal) : 0;
            row.IsVisible = true;
        }
    }
}

public partial class SpreadOrderbookLevelViewModel : ObservableObject
{
    [ObservableProperty]
    public partial decimal PriceInBps { get; set; }

    [ObservableProperty]
    public partial decimal Size { get; set; }

    [ObservableProperty]
    public partial decimal Total { get; set; }

    [ObservableProperty]
    public partial double Progress { get; set; }

    /// <summary>
    /// Rows without a matching entry are hidden, not removed, so the pool keeps its display-depth
    /// size.
    /// </summary>
    [ObservableProperty]
    public partial bool IsVisible { get; set; }
}
