/*
 * Tests the sizing helpers that orders pass through before placement. Rounding follows the sign of
 * the quantity. The maximum quantity depends on whether an order takes liquidity. Orders over a
 * quantity or value limit are split into chunks of the original type, with the value limit
 * converted between currencies. A minimum value is turned into whole contracts. One spot
 * instrument with fixed steps and limits is shared by all tests.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities.Tests;

/// <summary>
/// Orders are rounded to the instrument's steps and split to stay inside its quantity and value
/// limits, converting currencies on the way.
/// </summary>
public class OrderSizingTests
{
    /// <summary>
    /// USDC and USDT convert one to one, and BTC at 50,000.
    /// </summary>
    private static readonly FixedRateConverter Converter = new(new() { ["USDT"] = 1m, ["USDC"] = 1m, ["BTC"] = 50_000m });

    private static SWInstrumentDTO Spot() => new()
    {
        SymbolSW = "BTC-USDT",
        BaseCurrency = "BTC",
        QuoteCurrency = "USDT",
        DefaultQuantityCurrencyType = CurrencyType.BaseCurrency,
        QuantityStepSize = 0.1m,
        PriceStepSize = 0.05m,
        MaxQuantityLimit = 100m,
        MaxQuantityMarket = 10m,
        MaxValueLimit = 10_000m,
        MaxValueCurrency = "USDC",
    };

    [Fact]
    public void Signed_quantities_round_up_away_from_zero_and_down_towards_it()
    {
        var instrument = Spot();

        // With step 0.1, rounding up moves -1.21 away from zero to -1.3, and rounding down moves
        // -1.29 towards zero to -1.2. With the price step 0.05, 100.09 rounds down to 100.05.
        Assert.Equal(-1.3m, instrument.RoundQuantityStepSizeUp(-1.21m));
        Assert.Equal(-1.2m, instrument.RoundQuantityStepSizeDown(-1.29m));
        Assert.Equal(1.3m, instrument.RoundQuantityStepSizeUp(1.21m));
        Assert.Equal(100.05m, instrument.RoundPriceStepSizeDown(100.09m));
    }

    [Fact]
    public void Orders_that_take_liquidity_are_held_to_the_market_limit_less_the_margin()
    {
        var instrument = Spot();

        // Market and IOC orders take liquidity and get the market maximum of 10 less 5%, which is
        // 9.5. A GTC limit gets the limit maximum of 100 less 5%, which is 95.
        Assert.Equal(9.5m, instrument.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(OrderType.Market, TimeInForce.unknown));
        Assert.Equal(9.5m, instrument.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(OrderType.Limit, TimeInForce.IOC));
        Assert.Equal(95m, instrument.GetMaxQuantityWithSafetyMarginBasedOnOrderTypeInDefaultQuantityCurrency(OrderType.Limit, TimeInForce.GTC));
    }

    [Fact]
    public async Task A_sell_limit_order_over_the_value_limit_splits_into_chunks_of_its_own_kind()
    {
        var original = new SWPlaceLimitOrder { SymbolSW = "BTC-USDT", Quantity = -60m, Price = 200m, TimeInForce = TimeInForce.GTC, SourceGuid = Guid.NewGuid() };

        // The price delegate throws, so the test fails if the limit order's own price is not used.
        // The other two delegates supply nothing.
        var orders = await ExchangeUtils.GetCorrectlySizedOrders(Converter, Spot(), original,
            () => throw new InvalidOperationException("a limit order carries its price"),
            () => Task.FromResult<decimal?>(null), () => Task.FromResult<OrderBookSnapshot?>(null));

        // 10,000 USDC less 5% is 9,500 USDT, or 47.5 BTC at 200.
        Assert.Equal(new[] { -47.5m, -12.5m }, orders.Select(o => o.Quantity));
        Assert.All(orders, o =>
        {
            var chunk = Assert.IsType<SWPlaceLimitOrder>(o);
            Assert.Equal(200m, chunk.Price);
            // Each chunk keeps the original's price and SourceGuid, and the original order is left
            // unchanged.
            Assert.Equal(original.SourceGuid, chunk.SourceGuid);
        });
        Assert.Equal(-60m, original.Quantity);
    }

    [Fact]
    public void A_backtesting_order_splits_into_backtesting_orders()
    {
        var original = new SWPlaceBacktestingLimitOrder { SymbolSW = "BTC-USDT", Quantity = 25m, Price = 100m };

        // 25 with a maximum of 10 splits into 10, 10 and the remaining 5, each chunk the same
        // backtesting type.
        var orders = ExchangeUtils.SplitOrderIntoMultipleOrdersIfMaxQuantityIsExceeded(original, 10m);

        Assert.Equal(new[] { 10m, 10m, 5m }, orders.Select(o => o.Quantity));
        Assert.All(orders, o => Assert.IsType<SWPlaceBacktestingLimitOrder>(o));
    }

    [Fact]
    public async Task The_minimum_value_of_a_contract_instrument_rounds_up_to_whole_contracts()
    {
        // Copies the spot instrument and changes only what a contract instrument needs.
        var instrument = Spot() with
        {
            DefaultQuantityCurrencyType = CurrencyType.Contracts,
            Multiplier = 0.001m,
            MultiplierCurrencyType = CurrencyType.BaseCurrency,
            QuantityStepSize = 1m,
            MinValue = 120m,
            MinValueCurrency = "USDC",
        };

        // 120 USDC is 0.0024 BTC at 50,000, or 2.4 contracts of 0.001 BTC.
        Assert.Equal(3m, await Converter.GetMinimumValueInDefaultQuantityCurrency(instrument, 50_000m));
        // Without a minimum value, the result is null.
        Assert.Null(await Converter.GetMinimumValueInDefaultQuantityCurrency(Spot(), 50_000m));
    }
}
