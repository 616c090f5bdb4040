using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.Watchlist;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The watchlist widget as the program creates it: a favourite instrument is listed, and the row's
/// "Remove Item(s)" menu takes it off the list and the favourites.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class WatchlistTests
{
    private readonly TradingDesk _desk;

    public WatchlistTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task A_favourite_is_listed_and_removed_from_its_rows_menu()
    {
        var (_, spot) = await _desk.GetSpot();
        var favourites = _desk.Get<IFavouriteInstrumentsService>();
        var widget = _desk.Get<WatchlistWidgetViewModel>();
        TradingDesk.Open(widget);

        await favourites.AddFavourite(spot);
        WatchlistItemViewModel? Row() => widget.Content.DataGrid.Rows.FirstOrDefault(x => x.UniqueId == spot.HashCode);
        await TradingDesk.Eventually(() => Row() is not null, "The favourite was not listed.");

        var row = Row()!;
        widget.Content.DataGrid.SelectSingle(row);
        var remove = row.BuildMenuItems(null!).Single(x => Equals(x.Header, "Remove Item(s)"));
        remove.Command!.Execute(null);

        await TradingDesk.Eventually(() => Row() is null, "The removed favourite was still listed.");
        Assert.False(favourites.IsFavourite(spot.HashCode));
    }
}
