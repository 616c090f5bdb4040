/*
 * Tests building a close-at-market action from a position. The close fraction is applied, the
 * quantity is signed against the position and rounded towards zero to the step, and the result is
 * split into market orders under the market limit. In one-way mode the close is reduce-only; in
 * hedge mode it names the side it closes instead. The fixtures pin a perpetual with step 0.01 and
 * market maximum 2, and rates of 50,000 USDT per BTC.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities.PositionUtilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities.Tests;

/// <summary>
/// Closing a position at market: a part of it, against it, rounded to the step and split to the
/// instrument's limits.
/// </summary>
public class ClosePositionTests
{
    /// <summary>
    /// Rates are in USDT per unit.
    /// </summary>
    private static readonly FixedRateConverter Converter = new(new() { ["USDT"] = 1m, ["BTC"] = 50_000m });

    private static AccountInstrumentDTO Perpetual(bool hedgeMode) => new()
    {
        SymbolSW = "BTC-USDT-PERP",
        BaseCurrency = "BTC",
        QuoteCurrency = "USDT",
        DefaultQuantityCurrencyType = CurrencyType.BaseCurrency,
        QuantityStepSize = 0.01m,
        MaxQuantityMarket = 2m,
        ReduceOnlyMarketSupported = true,
        HedgeMode = hedgeMode,
    };

    /// <summary>
    /// A negative quantity makes this a short, despite the name.
    /// </summary>
    private static SWPositionDTO Long(decimal quantity) => new()
    {
        ApiKeyUniqueId = "key-1",
        SymbolSW = "BTC-USDT-PERP",
        QuantityExchange = quantity,
        MarkPriceQuoteCurrency = 50_000m,
    };

    [Fact]
    public async Task Closing_half_a_long_sells_half_reduce_only_in_orders_within_the_market_limit()
    {
        var action = await PositionUtils.CreateCloseAtMarketAction(Long(5.015m), new ApiKeyDTO { UniqueId = "key-1" }, Perpetual(false),
            0.5m, OrderCreationSource.SW, Converter, null!);

        // Half of 5.015 is 2.5075, rounded towards zero to 2.50, sold in clips of at most 1.9.
        Assert.Equal(-2.50m, action.Order.Quantity);
        Assert.True(action.Order.ReduceOnly);
        Assert.Equal(OrderSide.Sell, action.Order.OrderSide);
        // The 1.9 clip is the market maximum of 2 less the 5% margin shown in the sizing tests;
        // 2.50 splits into 1.9 and the remaining 0.6.
        Assert.Equal(new[] { -1.9m, -0.6m }, action.CorrectlySizedOrders.Select(o => o.Quantity));
        Assert.All(action.CorrectlySizedOrders, o => Assert.IsType<SWPlaceMarketOrder>(o));
    }

    [Fact]
    public async Task In_hedge_mode_the_close_names_the_side_it_closes_and_is_not_reduce_only()
    {
        // Long(-1) is a short of 1, so closing all of it buys 1 with BuyToClose.
        var action = await PositionUtils.CreateCloseAtMarketAction(Long(-1m), new ApiKeyDTO { UniqueId = "key-1" }, Perpetual(true),
            1m, OrderCreationSource.SW, Converter, null!);

        Assert.Equal(1m, action.Order.Quantity);
        Assert.Equal(OrderSide.BuyToClose, action.Order.OrderSide);
        Assert.False(action.Order.ReduceOnly);
    }

    [Fact]
    public async Task A_close_that_rounds_to_nothing_has_no_orders_to_place()
    {
        // 0.004 rounds towards zero to 0 at step 0.01, leaving nothing to place.
        var action = await PositionUtils.CreateCloseAtMarketAction(Long(0.004m), new ApiKeyDTO { UniqueId = "key-1" }, Perpetual(false),
            1m, OrderCreationSource.SW, Converter, null!);

        Assert.Empty(action.CorrectlySizedOrders);
    }
}
