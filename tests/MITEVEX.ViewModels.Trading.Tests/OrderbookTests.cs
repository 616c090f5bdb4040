using System.Reactive.Concurrency;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.DMA.QuantityOrderbook;
using MITEVEX.ViewModels.ViewModels.Orderbook;
using MITEVEX.ViewModels.ViewModels.Orderbook.Infrastructure;
using MITEVEX.ViewModels.Tests;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The depth the order book and the quantity order book show, prepared from an exchange's book the
/// way their view models prepare it, and the price decimals a new order book row shows.
/// </summary>
public class OrderbookTests
{
    private static OrderBookSnapshot Book(params (decimal Price, decimal Size)[][] sides) => new()
    {
        SymbolSW = "BTC-USDT",
        SymbolExchange = "BTCUSDT",
        CurrencyType = CurrencyType.BaseCurrency,
        DateTimeUTC = DateTime.UtcNow,
        Bids = sides[0].Select(x => new OrderBookEntry { Price = x.Price, Size = x.Size }).ToList(),
        Offers = sides[1].Select(x => new OrderBookEntry { Price = x.Price, Size = x.Size }).ToList(),
    };

    [Fact]
    public async Task GroupedBookRoundsBidsDownAndOffersUpWithRunningTotalsAndSpread()
    {
        var prepared = new TaskCompletionSource<PreparedOrderbookSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var orders = new OrderSnapshotModel();
        using var publisher = new OrderbookSnapshotPublisher(orders, new OrderbookDisplaySettings(0.5m, 0.1m, 10, 10),
            TaskPoolScheduler.Default, TaskPoolScheduler.Default, snapshot => prepared.TrySetResult(snapshot));

        publisher.SetMarket(Book(
            [(99.9m, 1), (99.6m, 2), (99.4m, 3), (99.0m, 0)],
            [(100.1m, 1), (100.4m, 2), (100.6m, 4)]));
        var result = await prepared.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal([(99.5m, 3m, 3m), (99.0m, 3m, 6m)], result.Bids.Select(x => (x.Price, x.Size, x.Total)));
        Assert.Equal([(100.5m, 3m, 3m), (101.0m, 4m, 7m)], result.Offers.Select(x => (x.Price, x.Size, x.Total)));
        Assert.Equal(0.2m, result.Spread);
        Assert.Equal(20m, result.SpreadInBasisPoints);
        Assert.Equal(4m, result.MaxOfferSize);
    }

    [Fact]
    public void QuantityOrderbookPricesEachQuantityBySweepingTheBook()
    {
        var depth = new OwnedOrderbookDepth();
        depth.Update(Book([(99m, 4), (98m, 10)], [(100m, 10), (101m, 5)]));
        var instrument = new SWInstrumentDTO { PriceStepSize = 0.01m };
        var result = new QuantityOrderbookSnapshot();

        QuantityOrderbookProjection.Prepare(depth, new QuantityOrderbookSettings(instrument, [2, 12, 20]), result);

        // 2 fills at the best level; 12 takes all of 100 and 2 at 101 (100.1666… rounded up to the
        // step); 20 is more than the offers hold, so it has no buy price.
        Assert.Equal([100m, 100.17m, null], result.Rows.Take(3).Select(x => x.BuyPrice));
        Assert.Equal([99m, 98.33m, null], result.Rows.Take(3).Select(x => x.SellPrice));
        Assert.Equal(101m, result.Rows[1].BuyWorstPrice);
        Assert.Equal(0m, result.Rows[0].BuySlippage);
        Assert.Equal(100m, result.BestOffer);
        Assert.Equal(99m, result.BestBid);
    }

    [Fact]
    public void A_new_row_keeps_the_price_decimals_of_the_step_override()
    {
        // A HyperLiquid book at its step size, whose first snapshot showed more price decimals
        // than the step has.
        var data = new OrderbookDataViewModel(Stub<IClock>.Create(), ImmediateScheduler.Instance, ImmediateScheduler.Instance, Stub<IUiDispatcher>.Create());
        typeof(OrderbookDataViewModel).GetProperty(nameof(OrderbookDataViewModel.SelectedInstrument))!
            .SetValue(data, new SWInstrumentDTO { ExchangeName = ExchangeName.HyperLiquid, PriceStepSize = 0.1m });
        (data.PriceGrouping, data.PriceDecimals, data.PriceStepSizeOverride) = (0.1m, 1, 2);

        var row = new OrderbookItemViewModel(new OrderbookItem { Price = 100.25m, Size = 1, Total = 1 }, BuySell.Buy, data);

        Assert.Equal(2, row.PriceDecimals);
    }
}
