/*
 * Drives the backtesting exchange through SubWay. Its bob is given one instrument and ten daily
 * candles, and a backtesting account holding 10,000 USDT replays them, buying at each odd close
 * and selling at each even one. The test then checks the trades' R multiples, the wallet and the
 * daily score. A second test scores an empty run, and checks under a German culture that the
 * feedback's payload splits into as many comma-separated fields as its header.
 */
using System.Globalization;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.BacktestingExchange;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

[Collection(SubWayCollection.Name)]
public class BacktestTests
{
    private readonly SubWayFixture _fixture;

    public BacktestTests(SubWayFixture fixture)
    {
        _fixture = fixture;
    }

    /// <summary>
    /// Ten daily candles rising by 1 a day; the strategy buys at a close and sells at the next
    /// close, risking 2% each time.
    /// </summary>
    [Fact]
    public async Task A_backtest_over_the_tests_candles_trades_each_close_and_scores_the_days()
    {
        var bob = (BacktestingBob)await _fixture.SubWay.GetBob(ExchangeName.Backtesting, SubWayFixture.Site);
        await bob.LoadInstruments(new[] { new BacktestingInstrument { SymbolExchange = "BTCUSDT", BaseCurrency = "BTC", QuoteCurrency = "USDT", SettlementCurrency = "USDT" } });
        string symbolSW = bob.GetSWInstruments().Single().SymbolSW;
        var start = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Day n has open 100 + n, high 102 + n, low 99 + n and close 101 + n, so day 0 closes at
        // 101 and day 9 at 110.
        bob.LoadCandles(symbolSW, Interval.OneDay, Enumerable.Range(0, 10).Select(day => new MarketCandleDTO
        {
            StartDateTimeUTC = start.AddDays(day), Open = 100 + day, High = 102 + day, Low = 99 + day, Close = 101 + day, Volume = 10,
        }));
        var key = new ApiKey { ExchangeName = ExchangeName.Backtesting, Site = SubWayFixture.Site, AccountName = "Backtest", UniqueId = Guid.NewGuid().ToString("N") };
        // No brokerage and no slippage, so each trade's result is exactly the gap between its two
        // closes.
        var exchange = await _fixture.SubWay.CreateBacktestingSWExchange(key, brokerageRate: 0m, slippage: 0m, leverage: 10m);
        await exchange.AddOrUpdateBalance(new SWBalance { BaseCurrency = "USDT", BaseCurrency_Available = 10_000m, BaseCurrency_WalletBalance = 10_000m });

        var closes = new List<decimal>();
        int replayed = await bob.ReplayCandles(symbolSW, Interval.OneDay, async candle =>
        {
            closes.Add(candle.Close);
            // The 1st, 3rd, 5th and later odd closes buy 1 and each following close sells 1, so
            // ten candles give five round trips, each with a 2% stop loss.
            var order = new SWPlaceBacktestingLimitOrder { SymbolSW = symbolSW, Quantity = closes.Count % 2 == 1 ? 1m : -1m, Price = candle.Close, StopLossPercentage = 0.02m, DateTime = candle.StartDateTimeUTC };
            Assert.Null((await exchange.PlaceOrder(order)).ErrorMessage);
        });

        Assert.Equal(10, replayed);
        Assert.Equal(Enumerable.Range(0, 10).Select(day => 101m + day), closes);
        Assert.Equal(5, exchange.TradeRMultiples.Count);
        // Each trade gains 1 on an entry near 101-109 with the stop 2% below: R = 1 / (0.02 × entry).
        Assert.All(exchange.TradeRMultiples, t => Assert.Equal(1m / (0.02m * (100m + t.DateTime.Day - 1)), t.RMultiple, 10));
        // Five trades each gain 1 on a quantity of 1 with no costs: 10,000 + 5 × 1 = 10,005.
        Assert.Equal(10_005m, exchange.GetBalances().Single().BaseCurrency_WalletBalance);
        var feedback = new BacktestFeedback();
        // The ten days from the 1st to the 10th, counting both ends.
        feedback.SetDailyRMultiples(exchange.GetDailyRMultiples(start, start.AddDays(9)));
        Assert.Equal(exchange.TradeRMultiples.Sum(t => t.RMultiple), feedback.SummaryStats.Single(s => s.Name == "Sum").Value);
        // The assertion expects half of those ten days to count as winning.
        Assert.Equal(0.5m, feedback.SummaryStats.Single(s => s.Name == "Winning %").Value);
        exchange.Dispose();
    }

    /// <summary>
    /// A run with no days scores zeros, and under a culture that writes decimal commas the row
    /// still has one value under each heading.
    /// </summary>
    [Fact]
    public void A_run_with_no_days_scores_zeros_and_a_comma_culture_keeps_the_row_in_its_columns()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            var empty = new BacktestFeedback();
            empty.SetDailyRMultiples(new List<DailyRMultipleReturn>());
            // With no days, every summary statistic is zero.
            Assert.All(empty.SummaryStats, s => Assert.Equal(0m, s.Value));

            var feedback = new BacktestFeedback();
            feedback.SetupParameters(new { StopLossPercentage = 0.02m });
            feedback.SetDailyRMultiples(new List<DailyRMultipleReturn> { new(new DateTime(2024, 1, 1), 1.5m), new(new DateTime(2024, 1, 2), -0.5m) });
            // Under de-DE a decimal written with the current culture would carry a comma, yet the
            // payload must split into exactly as many fields as the header.
            Assert.Equal(feedback.GetHeaderRow().Split(',').Length, feedback.GetPayload().Split(',').Length);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
