/*
 * Drives the engine's Telegram bot as a person would: each test starts its own TelegramContext,
 * which runs a Bot API server and the engine services, sends text or presses buttons, and reads
 * the bot's latest chat message. Most tests first authorise the person and load an account on the
 * simulated exchange, then create engine state (orders, a position, a favourite, an algo) that the
 * bot's replies must show. Send returns once the bot has taken the update and Press once the
 * button's callback is answered, so each assert reads the reply to that step. Disposing the
 * context unloads the exchanges and deletes its key file.
 */
using System.Collections.Concurrent;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Telegram.Tests;

/// <summary>
/// The Telegram bot as the engine starts it, driven by a person's messages and button presses
/// through the Bot API stand-in, on accounts of the simulated exchange's test site.
/// </summary>
public class TelegramBotTests
{
    [Fact]
    public async Task A_stranger_is_offered_to_the_authorisation_dialog_and_answered_only_once_authorised()
    {
        await using var context = await TelegramContext.StartAsync();
        var hellos = new ConcurrentQueue<HelloMessageBufferArgs>();
        // The handler may run on a bot thread, so hellos go into a concurrent queue.
        context.Bot.SubscribeToHelloMessageRecived(SWSubscribeType.Subscribe, hello => { hellos.Enqueue(hello); return Task.CompletedTask; });

        // Null means the bot has sent no message in this chat at all: an unauthorised person gets
        // no reply.
        Assert.Null(await context.Send("/home"));
        // The hello event arrives asynchronously, so it is polled for rather than read at once.
        await TelegramContext.Eventually(() => !hellos.IsEmpty, "The authorisation dialog heard nothing.");
        Assert.True(hellos.TryPeek(out var hello));
        Assert.Equal((TelegramContext.ChatId, TelegramContext.PersonId, "Ada"), (hello.ChatId, hello.User.UserId, hello.User.FirstName));

        // The test plays the authorisation dialog: it authorises the person, deletes the hello's
        // initial message and confirms, in that order.
        await context.Authorize();
        await context.Bot.DeleteMessageAsync(hello.ChatId, hello.InitialMessageId, false);
        await context.Bot.SendMessageAsync(hello.ChatId, "Successfully authorized.", true);
        var home = await context.Send("/home");

        Assert.StartsWith("🏡 Home", home!.Text);
        Assert.Contains("You have 0 accounts loaded", home.Text);
        // Labels are flattened row by row, so their order is checked too; every count is zero
        // because no account is loaded.
        Assert.Equal(["💰 Balances", "📍 ‍Positions (0)", "🛒 Orders (0)", "💎 Algos (0)", "👝 Accounts", "⚙ Settings", "⭐ Watchlist", "👨‍🚀 Trade"],
            home.Buttons.SelectMany(x => x).Select(x => x.Text));
        // The person's first /home, whose id the hello carried, must be gone from the chat after
        // the delete above.
        Assert.DoesNotContain(context.Telegram.Chat(TelegramContext.ChatId), x => x.Text == "/home" && x.MessageId == hello.InitialMessageId);
    }

    [Fact]
    public async Task The_accounts_balances_positions_orders_exposures_and_watchlist_commands_answer_from_the_engine()
    {
        await using var context = await TelegramContext.StartAsync();
        await context.Authorize();
        var account = await context.LoadAccount();
        // Single throws unless exactly one instrument has that symbol.
        var spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT");
        var perpetual = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        // This limit buy is asserted below as the one active order that Orders (1) counts.
        await account.PlaceOrder(new SWPlaceLimitOrder { SymbolSW = spot.SymbolSW, Quantity = 0.01m, Price = 1000m, TimeInForce = TimeInForce.GoodTillCancel });
        await account.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = perpetual.SymbolSW, Quantity = 0.01m });
        // The market order fills against the market maker's quotes, and the position arrives
        // through a stream, so it is polled for.
        await TelegramContext.Eventually(() => account.GetPositions().Any(p => p.QuantityExchange == 0.01m), "The position did not open.");
        // A favourite is added so that /watchlist has an instrument to list.
        await context.Get<IFavouriteInstrumentsService>().AddFavourite(account.Bob.GetSWInstruments().Single(i => i.SymbolExchange == "ETHUSDT"));
        var home = await context.Send("/home");
        Assert.Contains("You have 1 accounts loaded", home!.Text);
        Assert.Contains(home.Buttons.SelectMany(x => x), x => x.Text == "🛒 Orders (1)");

        var accounts = await context.Press("👝 Accounts");
        Assert.Contains("Number of loaded accounts: 1", accounts.Text);
        // Carriage returns are removed so the match holds for either newline style.
        Assert.Contains("Simulated\n 🟢 Telegram", accounts.Text.Replace("\r", ""));

        var balances = await context.Send("/balances");
        Assert.Matches(@"USDT\s+: \$[\d,]+ \(100%\)", balances!.Text);
        // Press picks the first button whose label starts with "Account".
        Assert.Contains("Telegram", (await context.Press("Account")).Text);

        var positions = await context.Send("/positions");
        Assert.Contains("BTC-USDT Perp (USDT) · Simulated", positions!.Text);
        Assert.Contains("Qty   : 0.01 BTC", positions.Text);

        var orders = await context.Send("/orders");
        Assert.Contains("BTC/USDT Spot · Simulated", orders!.Text);
        Assert.Contains("Limit · Buy · Active", orders.Text);

        Assert.Equal("Nice find, exposures coming soon...", (await context.Send("/exposures"))!.Text);

        var watchlist = await context.Send("/watchlist");
        Assert.Contains("ETH/USDT Spot", watchlist!.Text);
    }

    [Fact]
    public async Task A_limit_ticket_placed_from_the_chat_reaches_the_exchange_only_once_confirmed()
    {
        await using var context = await TelegramContext.StartAsync();
        await context.Authorize();
        var account = await context.LoadAccount();

        await context.Send("/trade");
        var ticket = await context.Press("BTC/USDT Spot");
        // The price field is empty until a price is entered.
        Assert.Contains("Price       : — USDT", ticket.Text);
        // Pressing a field's button and then sending a number fills that field.
        await context.Press("Quantity");
        await context.Send("1000");
        await context.Press("Price");
        ticket = (await context.Send("20000"))!;
        // The 1000 entered for quantity is in USDT: 1000 / 20000 = 0.05 BTC.
        Assert.Contains("Quantity    : 0.05 BTC", ticket.Text);

        var confirmation = await context.Press("🟢 Place Buy Limit Order");
        Assert.Contains("Place Buy Limit Order", confirmation.Text);
        // Nothing reaches the exchange before Confirm is pressed.
        Assert.Empty(account.GetOrders());
        var result = await context.Press("Confirm");

        Assert.Contains("Placed", result.Text);
        var order = account.GetOrders().Single();
        // The order must be tagged with Telegram as the source that created it.
        Assert.Equal((OrderType.Limit, 0.05m, 20000m, OrderState.Open, OrderCreationSource.Telegram),
            (order.OrderType, order.QuantityExchange, order.Price, order.OrderState, order.OrderCreationSource));
    }

    [Fact]
    public async Task A_ticket_without_a_quantity_is_refused_before_any_confirmation()
    {
        await using var context = await TelegramContext.StartAsync();
        await context.Authorize();
        var account = await context.LoadAccount();
        await context.Send("/trade");
        await context.Press("BTC/USDT Spot");
        // Market is chosen, but the quantity is never entered.
        await context.Press("Market");

        var refusal = await context.Press("🟢 Place Buy Market Order");

        // The ticket fails at once, so no Confirm step is offered.
        Assert.DoesNotContain(refusal.Buttons.SelectMany(x => x), x => x.Text == "Confirm");
        Assert.Contains("Place Buy Market Order · Failed", refusal.Text);
        Assert.Contains("Order failed: ", refusal.Text);
        Assert.Empty(account.GetOrders());
    }

    [Fact]
    public async Task A_smart_twap_ticket_from_the_chat_starts_the_algo_which_the_algos_command_lists()
    {
        await using var context = await TelegramContext.StartAsync();
        await context.Authorize();
        var account = await context.LoadAccount();
        await context.Send("/trade");
        await context.Press("ETH/USDT Spot");
        await context.Press("SmartTWAP");
        await context.Press("Quantity");
        await context.Send("1000");
        // 30m becomes 30 × 60 = 1800 seconds in the algo's parameters.
        await context.Press("30m");

        await context.Press("🟢 Start");
        var result = await context.Press("Confirm");

        var algo = Assert.Single(context.Get<IExecutionAlgoManager>().GetSessionAlgos());
        var parameters = Assert.IsType<SmartTWAPParams>(algo.GetParamsBase());
        Assert.Equal((ExecutionAlgoName.SmartTWAP, 1800, 0.05m, account.SWExchangeInfo.KeyDTO.UniqueId),
            (algo.GetAlgoInfo().AlgoName, parameters.TotalTimeSpanInSeconds, parameters.DeviationPercent, parameters.ApiKeyDTO.UniqueId));
        // Only a positive total is checked, not how 1000 was converted.
        Assert.True(parameters.TotalOrderQuantity > 0);
        // The button texts and the /algorithms reply are joined, so "Algos (1)" may appear in
        // either one.
        Assert.Contains("Algos (1)", string.Join(" ", result.Buttons.SelectMany(x => x).Select(x => x.Text)) + (await context.Send("/algorithms"))!.Text);
        // Stops the algo with a manual stop reason before the context is disposed.
        await algo.Stop(AlgorithmStopReason.StoppedByManual);
    }

    [Fact]
    public async Task The_bot_stops_taking_updates_while_the_settings_disable_it_and_answers_them_once_enabled_again()
    {
        await using var context = await TelegramContext.StartAsync();
        await context.Authorize();
        var settings = context.Get<IEngineSettingsService>();
        // with copies the settings record, changing only TelegramEnabled.
        settings.UpdateTo(settings.GetEngineSettingsClone() with { TelegramEnabled = false });
        // Gives the bot time to act on the change before the message is sent.
        await Task.Delay(500);

        // PersonSends is called directly because Send would wait for the pending count to reach
        // zero and fail.
        context.Telegram.PersonSends(TelegramContext.ChatId, TelegramContext.PersonId, "Ada", "/accounts");
        await Task.Delay(1000);
        // The update stays pending, which shows the bot stopped polling.
        Assert.Equal(1, context.Telegram.PendingUpdateCount);
        Assert.Null(context.Latest());

        settings.UpdateTo(settings.GetEngineSettingsClone() with { TelegramEnabled = true });
        // Once the bot is enabled again it takes the update left pending and answers /accounts.
        await TelegramContext.Eventually(() => context.Latest() != null, "The bot did not answer once enabled again.");
        Assert.StartsWith("👝 Accounts", context.Latest()!.Text);
    }
}
