/*
 * Tests that create automations through the registered automation manager, start them and watch
 * their effects on the simulated exchange, using accounts loaded from the shared SubWayFixture.
 * The first test lets a second account's trade set the last price. It then waits for three
 * effects: the automation's market order on the first account, a desktop toast arriving as app
 * feedback through the funnel, and a webhook POST caught by a local HttpListener. The toast and
 * the webhook must each carry the trade price in place of the [@Condition1] marker. The second
 * test reads condition updates to check that a sweep price condition is judged on the book. Each
 * test stops and removes its automation at the end because the fixture, and so the manager, is
 * shared across the collection.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using MITEVEX.Engine.Exchanges.Tests;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Notifications.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.UpdateDTOs;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Algos.Tests;

/// <summary>
/// Automations made and started through the automation manager the program registers, watching
/// the simulated exchange's trades.
/// </summary>
[Collection(SubWayCollection.Name)]
public class AutomationTests
{
    /// <summary>
    /// One fixture instance is handed by xUnit to every test class in the SubWay collection, so
    /// automations and accounts made here live beside those of other classes.
    /// </summary>
    private readonly SubWayFixture _fixture;

    public AutomationTests(SubWayFixture fixture)
    {
        _fixture = fixture;
    }

    [Fact]
    public async Task A_last_price_condition_fires_on_a_trade_places_the_order_and_notifies_the_desktop_and_the_webhook()
    {
        var account = await _fixture.LoadAccount();
        var spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT");
        // Feedback handlers are invoked by the funnel and not by the test, so the toasts go into a
        // concurrent queue that the test polls.
        var toasts = new ConcurrentQueue<SWAppFeedback>();
        Task OnAppFeedback(SWAppFeedback feedback) { toasts.Enqueue(feedback); return Task.CompletedTask; }
        // The local function is a named delegate so that the same handler can be unsubscribed at
        // the end of the test.
        _fixture.Funnel.SubscribeToAppFeedback(SWSubscribeType.Subscribe, OnAppFeedback);
        using var webhook = new HttpListener();
        // Binding a listener to port 0 makes the OS choose a free loopback port; it is stopped at
        // once so HttpListener, whose prefix needs an explicit port, can bind the same number.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        webhook.Prefixes.Add($"http://127.0.0.1:{port}/hook/");
        webhook.Start();
        // Waits for exactly one request, answers 200 and returns the body; the result is awaited
        // with a five-second limit at the end of the test.
        var webhookBody = Task.Run(async () =>
        {
            var context = await webhook.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream);
            var body = await reader.ReadToEndAsync();
            context.Response.StatusCode = 200;
            context.Response.Close();
            return body;
        });

        var manager = _fixture.Get<IAutomationManager>();
        // Any real trade is priced above 1, so the condition is met by the first trade seen; the
        // action then buys 0.003 at market on this same account.
        var worker = await manager.CreateAutomation(new AutomationParameters
        {
            Name = "Buy the break",
            CreationSource = OrderCreationSource.Automations,
            ConditionParameters = [new LastPriceConditionParameters { ExchangeName = ExchangeName.SimExchange, Site = SubWayFixture.Site, SymbolSW = spot.SymbolSW, TargetPrice = 1m, PriceBasedConditionOperator = PriceBasedConditionOperators.GreaterThan }],
            ActionParameters = [new PlaceOrderActionParameters { Account = account.SWExchangeInfo.KeyDTO, PlaceOrder = new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.003m } }],
            NotificationParameters =
            [
                new ToastNotificationParameters { ToastMessage = "Bought at [@Condition1]" },
                new WebhookNotificationParameters { FullURL = $"http://127.0.0.1:{port}/hook/", Body = "{\"price\": \"[@Condition1]\"}" },
            ],
        });
        // The model's Id is what starting, finding the overview and removal all take.
        var model = await worker.GetLatestAutomationModel();
        Assert.True(await manager.StartAutomation(model.Id));

        // Another account's trade moves the last price.
        var other = await _fixture.LoadAccount();
        await other.PlaceOrder(new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.002m });
        // Single asserts that the 0.002 market order filled in one fill, whose price the
        // notifications must repeat.
        decimal tradePrice = other.GetFills().Single().Price;

        // Automation orders are told apart from others by the Automations flag in their creation
        // source.
        await SubWayFixture.Eventually(() => account.GetOrders().Any(o => o.OrderCreationSource.HasFlag(OrderCreationSource.Automations)), "The automation placed no order.");
        var order = account.GetOrders().Single(o => o.OrderCreationSource.HasFlag(OrderCreationSource.Automations));
        Assert.Equal((0.003m, OrderState.Filled), (order.FilledQuantity, order.OrderState));
        await SubWayFixture.Eventually(() => toasts.Any(t => t.Sender is AutomationModel), "No desktop notification came.");
        var toast = toasts.Single(t => t.Sender is AutomationModel);
        Assert.Equal(($"Bought at {tradePrice}", model.Id), (toast.Message, ((AutomationModel)toast.Sender!).Id));
        // The doubled braces are literal braces, so a trade at 60000.5 expects the body {"price":
        // "60000.5"}.
        Assert.Equal($"{{\"price\": \"{tradePrice}\"}}", await webhookBody.WaitAsync(TimeSpan.FromSeconds(5)));
        var overview = (await manager.GetAutomationOverviews()).Single(o => o.AutomationID == model.Id);
        Assert.NotNull(overview.lastExecutionUtc);
        Assert.Contains(await worker.GetRecentLogs(), log => log.Message.Contains("fired"));
        _fixture.Funnel.SubscribeToAppFeedback(SWSubscribeType.UnSubscribe, OnAppFeedback);
        await manager.TryStopAndRemoveAutomation(model.Id);
    }

    [Fact]
    public async Task A_sweep_price_condition_judges_the_average_price_of_sweeping_the_book()
    {
        var account = await _fixture.LoadAccount();
        var spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT");
        var manager = _fixture.Get<IAutomationManager>();
        // The condition is met only if buying 0.002 through the offers averages below 1, which a
        // book near market price cannot do, so the action should never run.
        var worker = await manager.CreateAutomation(new AutomationParameters
        {
            Name = "Sweep below one",
            CreationSource = OrderCreationSource.Automations,
            ConditionParameters = [new SweepPriceConditionParameters { ExchangeName = ExchangeName.SimExchange, Site = SubWayFixture.Site, SymbolSW = spot.SymbolSW, Quantity = 0.002m, Side = BuySell.Buy, TargetPrice = 1m, PriceBasedConditionOperator = PriceBasedConditionOperators.LessThan }],
            ActionParameters = [new PlaceOrderActionParameters { Account = account.SWExchangeInfo.KeyDTO, PlaceOrder = new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.002m } }],
        });
        var updates = new ConcurrentQueue<ConditionUpdateDTO>();
        // Subscribed before the start so the first judged update is not missed.
        worker.SubscribeToConditionUpdate(SWSubscribeType.Subscribe, update => { updates.Enqueue(update); return Task.CompletedTask; });
        var model = await worker.GetLatestAutomationModel();
        Assert.True(await manager.StartAutomation(model.Id));

        // Buying 0.002 sweeps offers near 60,000, far above a target of 1.
        await SubWayFixture.Eventually(() => updates.Any(u => u.LastValue != null), "The condition judged no book.");
        // Updates sent before a book arrives carry no value, so the first update with a value is
        // the one checked.
        var update = updates.First(u => u.LastValue != null);
        Assert.False(update.IsMet);
        Assert.InRange((decimal)update.LastValue!, 50_000m, 70_000m);
        await manager.TryStopAndRemoveAutomation(model.Id);
    }
}
