/*
 * Builds a spreader bot through the registered IBotFather, with a perpetual anchor leg and a spot
 * contra leg on two separate simulated-exchange accounts, then creates it, starts monitoring and
 * starts running it. A market buy from a third account makes the halted books move. The test waits
 * until each leg has fills, stops the bot, and checks the side of each leg's fills, the creation
 * source of every order, and the bot's state and feedback.
 */
using MITEVEX.Engine.Exchanges.Tests;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Tests;

/// <summary>
/// A spreader bot made by the bot father the program registers, trading the simulated exchange's
/// perpetual against its spot market.
/// </summary>
[Collection(SubWayCollection.Name)]
public class SpreaderBotTests
{
    private readonly SubWayFixture _fixture;

    public SpreaderBotTests(SubWayFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task Buying_the_spread_buys_the_contra_leg_and_sells_the_anchor_leg()
    {
        // Each LoadAccount call gives its own account, so each leg trades under a separate key and
        // the order check below sees only the bot's orders.
        var anchorAccount = await _fixture.LoadAccount();
        var contraAccount = await _fixture.LoadAccount();
        var perpetual = anchorAccount.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        var spot = contraAccount.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT");
        var anchor = new AnchorLegParameterDTO { BotLegGuid = Guid.NewGuid(), LegName = "Perp", ApiKeyUniqueId = anchorAccount.SWExchangeInfo.KeyDTO.UniqueId, ExchangeName = ExchangeName.SimExchange, ExchangeSite = SubWayFixture.Site, SymbolSW = perpetual.SymbolSW };
        var contra = new BotLegParameterDTO { BotLegGuid = Guid.NewGuid(), LegName = "Spot", ApiKeyUniqueId = contraAccount.SWExchangeInfo.KeyDTO.UniqueId, ExchangeName = ExchangeName.SimExchange, ExchangeSite = SubWayFixture.Site, SymbolSW = spot.SymbolSW };
        var parameters = new SpreaderBotParametersDTO
        {
            BotLegParameters = new() { [anchor.BotLegGuid] = anchor, [contra.BotLegGuid] = contra },
            TotalQuantityToBuyUserCurrency = 1000m,
            MinClipQuantityUserCurrency = 200m,
            MaxClipQuantityUserCurrency = 400m,
            // Any spread the two books offer is bought.
            SpreadAtWhichToBuyTakerTakerInBps = 1000m,
            OrderLockoutSeconds = 0,
        };

        var botFather = _fixture.Get<IBotFather>();
        // The bot is instantiated under the contra leg's key.
        var (bot, error) = await botFather.InstantiateBot(BotName.Spreader, contra.ApiKeyUniqueId);
        Assert.Null(error);
        var created = await bot!.Create(parameters, OrderCreationSource.Manual);
        Assert.True(created.Success, created.Exception?.Message);
        Assert.True(botFather.TryGetSessionBot(bot.GetBotGuid(), out _));
        Assert.True(await bot.StartMonitoringOnly());
        Assert.True(await bot.StartRunning());

        // The halted books move only when someone trades: another account's trade brings the
        // running bot a fresh book.
        var other = await _fixture.LoadAccount();
        // A 0.001 market buy on spot from an account that neither leg uses.
        await other.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.001m });

        // Waits up to ten seconds until every leg in the fills snapshot holds at least one fill.
        await SubWayFixture.Eventually(() => bot.GetBotFillsSnapshot().BotLegFills.All(l => l.Fills.Count > 0), "The bot did not trade both legs.", seconds: 10);
        Assert.True(await bot.Stop(BotStopReason.Manually));
        // Fill quantities are signed: the spot sum must be positive, which is a buy, and the
        // perpetual sum must be negative, which is a sell.
        var spotBuys = contraAccount.GetFills().Where(f => f.SymbolSW == spot.SymbolSW).Sum(f => f.FilledQuantity);
        var perpetualSells = anchorAccount.GetFills().Where(f => f.SymbolSW == perpetual.SymbolSW).Sum(f => f.FilledQuantity);
        Assert.True(spotBuys > 0, "The contra leg bought nothing.");
        Assert.True(perpetualSells < 0, "The anchor leg sold nothing.");
        // Every order on both accounts must carry the ApiSpreaderBot flag; HasFlag also passes
        // when other flags are set alongside it.
        Assert.All(contraAccount.GetOrders().Concat(anchorAccount.GetOrders()), o => Assert.True(o.OrderCreationSource.HasFlag(OrderCreationSource.ApiSpreaderBot)));
        Assert.Equal(BotState.Stopped, bot.GetBotInfo().State);
        await SubWayFixture.Eventually(() => bot.GetTradeFeedbacks().Any(), "The bot recorded no trade feedback.");
    }
}
