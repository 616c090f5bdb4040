/*
 * Drives the NewDelhi API of an in-process host end to end and checks what each route leaves in
 * the engine behind it. Each test calls loopback routes through the shared NewDelhiHostFixture's
 * HttpClient or a ClientWebSocket. It then asserts on the reply and on the engine's accounts,
 * orders, algos, bots or automations. xUnit creates one fixture for the whole class, so accounts
 * loaded by one test stay loaded for the others. SimExchangeBobId finds and initialises the
 * simulated exchange's public side before instrument or socket use. Receive joins a WebSocket
 * message's frames and deserialises it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BriveZa.DevTools.ViewModels;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Automations;
using MITEVEX.Engine.Exchanges;
using MITEVEX.Engine.Exchanges.ClientSide;
using MITEVEX.Engine.Exchanges.Tests;
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.NewDelhi;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Algo.Bots.Legs;
using MITEVEX.Models.DTO.Algo.Bots.Spreader;
using MITEVEX.Models.DTO.Algo.Bots.Spreader.Legs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Bots;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.EngineModels.Automations;
using MITEVEX.Models.EngineModels.Automations.Actions.CreationParameters;
using MITEVEX.Models.EngineModels.Automations.Conditions.CreationParameters;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.WebService.Models;

namespace MITEVEX.NewDelhi.Tests;

/// <summary>
/// The NewDelhi REST and WebSocket API of the running in-process host, called over loopback on
/// the simulated exchange's test site.
/// </summary>
public class NewDelhiApiTests : IClassFixture<NewDelhiHostFixture>
{
    /// <summary>
    /// The one fixture instance shared by every test in this class, so its engine, host and
    /// HttpClient outlive each test.
    /// </summary>
    private readonly NewDelhiHostFixture _host;

    /// <summary>
    /// xUnit builds a new test object per test but passes the same fixture each time.
    /// </summary>
    public NewDelhiApiTests(NewDelhiHostFixture host)
    {
        _host = host;
    }

    /// <summary>
    /// The simulated exchange's public side, loaded through the API as a client loads it.
    /// </summary>
    private async Task<int> SimExchangeBobId()
    {
        // Single throws unless exactly one entry is the production SimExchange, so a missing or
        // duplicated listing fails here rather than later.
        var bobs = await _host.Get<List<BobDTO>>("api/public/exchanges");
        int id = bobs.Single(b => b.ExchangeName == ExchangeName.SimExchange && b.ExchangeSite == ExchangeSite.Production).Id;
        // POSTing to the id initialises that public side. The returned DTO must report Initialised
        // before the id is used for instrument routes or socket subscriptions.
        Assert.True((await _host.Post<BobDTO>($"api/public/{id}")).Initialised);
        return id;
    }

    [Fact]
    public async Task The_DevTools_API_commands_start_and_stop_the_host_and_start_it_again()
    {
        // A second host on the engine's services, separate from the fixture's, so stopping it
        // leaves the other tests' host running. Port 0 lets the listener take a free port, and
        // BaseAddress is read only after start.
        var api = new NewDelhiSpietkop(_host.Engine.Get<IServiceProvider>(), _host.Engine.Get<MITEVEX.Models.Interfaces.ILogger>()) { Port = 0 };
        var devTool = new DevToolsApiViewModel(api, _host.Engine.Get<MITEVEX.Engine.Services.SW_WebService>());
        await devTool.StartAPICommand.ExecuteAsync(null);
        using var http = new HttpClient { BaseAddress = api.BaseAddress! };
        Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("api/status")).StatusCode);

        // A connected WebSocket client does not hold the stop up: its socket is closed and the port
        // with it, at once.
        using var client = new ClientWebSocket();
        // The "ws" route is resolved against the HTTP base address, and only the scheme is swapped
        // to ws.
        await client.ConnectAsync(new UriBuilder(new Uri(api.BaseAddress!, "ws")) { Scheme = "ws" }.Uri, CancellationToken.None);
        // The port is kept so the loop below can probe the listener directly after the stop.
        int port = api.BaseAddress!.Port;
        // One two-second budget covers both the receive and the port-probing loop. If the port
        // still accepts when it runs out, Task.Delay throws and the test fails.
        using var soon = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await devTool.StopAPICommand.ExecuteAsync(null);
        // A graceful close frame would come back as a Close result, not an exception. This
        // assertion therefore needs the connection to be dropped by the stop.
        await Assert.ThrowsAsync<WebSocketException>(async () => await client.ReceiveAsync(new byte[256], soon.Token));
        // Each pass opens a fresh TCP connection every 50 ms until one fails. ContinueWith turns a
        // refused connect into false instead of a thrown exception.
        for (var listening = true; listening; await Task.Delay(50, soon.Token))
        {
            using var tcp = new System.Net.Sockets.TcpClient();
            listening = await tcp.ConnectAsync(IPAddress.Loopback, port).ContinueWith(connect => connect.IsCompletedSuccessfully);
        }
        // The earlier HttpClient is refused as well, not only new sockets.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync("api/status"));
        // A stop on an already stopped host must complete without throwing before the host is
        // started again.
        await devTool.StopAPICommand.ExecuteAsync(null);
        await devTool.StartAPICommand.ExecuteAsync(null);
        // With Port 0 the restart may bind a different port, so a new client reads BaseAddress
        // afresh.
        using var again = new HttpClient { BaseAddress = api.BaseAddress };
        Assert.Equal(HttpStatusCode.OK, (await again.GetAsync("api/status")).StatusCode);
        // The host is stopped at the end so no listener outlives the test.
        await devTool.StopAPICommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task The_status_and_the_public_routes_answer_from_the_program_s_engine()
    {
        // Accounts loaded by other tests sharing the engine also count, hence the check is "at
        // least one" rather than an exact number.
        await _host.Engine.LoadAccount();
        var status = await _host.Get<NewDelhiStatusSnapshot>("api/status");
        Assert.True(status.LoadedAccounts >= 1, "The loaded account is not counted.");
        // The window of one minute either side of UtcNow also fails a timestamp taken in local
        // time on a machine away from UTC.
        Assert.InRange(status.CapturedAtUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));

        int bobId = await SimExchangeBobId();
        var instruments = await _host.Get<List<SWInstrumentDTO>>($"api/public/{bobId}/instruments");
        Assert.Contains(instruments, i => i.SymbolExchange == "BTCUSDT");
        // An unknown public id answers 404, not an empty instrument list.
        var unknown = await _host.Http.GetAsync("api/public/999999/instruments");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        // What View Swagger shows: the description of every route.
        var description = await _host.Get<JsonElement>("swagger/v1/swagger.json");
        // The keys of the document's "paths" object are route templates, so their presence shows
        // the routes are registered.
        Assert.True(description.GetProperty("paths").TryGetProperty("/api/status", out _), "The API description lacks the status route.");
        Assert.True(description.GetProperty("paths").TryGetProperty("/api/private/orders", out _), "The API description lacks the order route.");
    }

    [Fact]
    public async Task An_account_s_balances_and_orders_are_read_and_an_order_is_placed_and_cancelled()
    {
        // Each LoadAccount adds a fresh account with its own key UniqueId, and the private routes
        // address the account by that id.
        var account = await _host.Engine.LoadAccount();
        string uniqueId = account.SWExchangeInfo.KeyDTO.UniqueId;
        var balances = await _host.Get<List<SWBalanceDTO>>($"api/private/{uniqueId}/balances");
        // A fresh simulated account holds 100,000 USDT, which the balances route must report as
        // its NAV.
        Assert.Contains(balances, b => b.BaseCurrency == "USDT" && b.BaseCurrency_NAV == 100_000m);

        // Orders take the program's SymbolSW, found here through the exchange's own symbol.
        string spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        var placed = await _host.Post<JsonElement>("api/private/orders", new SWPlaceOrderDTO
        {
            ApiKeyUniqueId = uniqueId, SymbolSW = spot, OrderType = OrderType.Limit, OrderSide = OrderSide.Buy, Quantity = 0.01m, Price = 1000m,
        });
        // The reply's OrderAddedToSWExchange flag must be true. The raw JSON is the failure
        // message so a refusal reason is visible.
        Assert.True(placed.GetProperty("OrderAddedToSWExchange").GetBoolean(), placed.ToString());
        var orders = await _host.Get<List<SWOrderAPIDTO>>($"api/private/{uniqueId}/orders");
        // The account is fresh, so exactly one open order must exist: the one just placed.
        var order = Assert.Single(orders, o => o.OrderState == OrderState.Open);
        Assert.Equal((spot, 0.01m, 1000m), (order.SymbolSW, order.QuantityExchange, order.Price));

        // HttpClient has no helper for a DELETE with a body, so the batch cancel is built as a
        // request message with the JSON list as content.
        using var cancel = new HttpRequestMessage(System.Net.Http.HttpMethod.Delete, "api/private/orders/batch")
        {
            Content = JsonContent.Create(new List<SWCancelOrderDTO> { new() { ApiKeyUniqueId = uniqueId, OrderId = order.Id } }),
        };
        // Read fails the test on a non-success status before the JSON array is indexed.
        var cancelled = await _host.Read<JsonElement>(await _host.Http.SendAsync(cancel));
        Assert.True(cancelled[0].GetProperty("OrderStateIsCancelledInSWExchange").GetBoolean(), cancelled.ToString());
        // The route's answer is not enough: the account's own orders must all reach Cancelled.
        // Eventually polls until then.
        await SubWayFixture.Eventually(() => account.GetOrders().All(o => o.OrderState == OrderState.Cancelled), "The order was not cancelled.");

        // A key with no loaded account answers 404.
        var notLoaded = await _host.Http.GetAsync("api/private/no-such-key/balances");
        Assert.Equal(HttpStatusCode.NotFound, notLoaded.StatusCode);
    }

    [Fact]
    public async Task A_batch_with_an_unsupported_order_type_places_none_of_its_orders()
    {
        // Two accounts make the batch span two different keys.
        var first = await _host.Engine.LoadAccount();
        var second = await _host.Engine.LoadAccount();
        string spot = first.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        // The list is serialised with the same SWSerializer options that the fixture's Post uses.
        var batch = await _host.Http.PostAsync("api/private/orders/batch", JsonContent.Create(new List<SWPlaceOrderDTO>
        {
            new() { ApiKeyUniqueId = first.SWExchangeInfo.KeyDTO.UniqueId, SymbolSW = spot, OrderType = OrderType.Limit, OrderSide = OrderSide.Buy, Quantity = 0.01m, Price = 1000m },
            new() { ApiKeyUniqueId = second.SWExchangeInfo.KeyDTO.UniqueId, SymbolSW = spot, OrderType = OrderType.StopLimit, OrderSide = OrderSide.Buy, Quantity = 0.01m, Price = 1000m },
        }, options: SWSerializer.DefaultOptions));
        // The StopLimit order in the second entry makes the whole batch answer 400.
        Assert.Equal(HttpStatusCode.BadRequest, batch.StatusCode);

        // An order placed after the refused batch is the account's only order.
        var placed = await _host.Post<JsonElement>("api/private/orders", new SWPlaceOrderDTO
        {
            ApiKeyUniqueId = first.SWExchangeInfo.KeyDTO.UniqueId, SymbolSW = spot, OrderType = OrderType.Limit, OrderSide = OrderSide.Buy, Quantity = 0.02m, Price = 1000m,
        });
        Assert.True(placed.GetProperty("OrderAddedToSWExchange").GetBoolean(), placed.ToString());
        // Only the later 0.02 order exists, so the valid 0.01 order from the refused batch was
        // never placed either.
        Assert.Equal([0.02m], first.GetOrders().Select(o => o.QuantityExchange));
    }

    [Fact]
    public async Task The_engine_s_client_side_creates_starts_and_stops_an_algo_on_the_host()
    {
        var account = await _host.Engine.LoadAccount();
        string spot = account.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        // The client side is pointed at the fixture host's base address.
        var config = new ServerCredentialsBase { BaseAddress = _host.Host.BaseAddress!.AbsoluteUri, FriendlyName = "in-process" };
        // The authenticator prepares a signer for this server config, and the requestor uses it to
        // sign its calls.
        var signer = await _host.Engine.Get<INewDelhiConnectionAuthenticator>().PrepareAsync(config);
        var requestor = new NewDelhiHttpRequestor(_host.Engine.Get<PrivateRestLogger>(), _host.Engine.Get<ExchangeServicePackage>(), config, signer);
        // Init runs before any algo call.
        await requestor.Init();

        var created = await requestor.CreateAlgo(new WickCatcherParams
        {
            ApiKeyDTO = account.SWExchangeInfo.KeyDTO, SymbolSW = spot, OrderSide = OrderSide.Buy, TotalOrderQuantity = 0.01m,
            StalkDistance = 0.01m, PriceSensitivity = 0.001m, TimeIntervalSeconds = 3,
        }, ExecutionAlgoName.WickCatcher);
        Assert.True(created.Success, created.ErrorMessage);
        // The created algo's id comes back as a string and is parsed for the start and stop calls.
        var guid = Guid.Parse(created.Guid);
        Assert.True(await requestor.StartAlgo(guid));
        // Orders an algo places carry its Guid as SourceGuid. That is how this checks the started
        // algo really reached the exchange.
        await SubWayFixture.Eventually(() => account.GetOrders().Any(o => o.SourceGuid == guid && o.IsActive), "The algo placed no order.");

        Assert.True(await requestor.StopAlgo(guid));
        // After the stop the algo stays in the session manager with its state Stopped, so the
        // host's stop acted on the engine's own instance.
        Assert.True(_host.Engine.Get<MITEVEX.Models.Interfaces.Algos.Execution.IExecutionAlgoManager>().TryGetSessionAlgo(guid, out var algo));
        Assert.Equal(AlgorithmState.Stopped, algo!.GetAlgoInfo().State);
    }

    [Fact]
    public async Task The_bot_and_automation_routes_act_on_the_program_s_bots_and_automations()
    {
        var anchorAccount = await _host.Engine.LoadAccount();
        var contraAccount = await _host.Engine.LoadAccount();
        // The perpetual leg is the anchor and the spot leg the contra, each on its own account.
        var perpetual = anchorAccount.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT-PERP");
        var spot = contraAccount.GetAccountInstruments().Single(i => i.SymbolExchange == "BTCUSDT");
        var anchor = new AnchorLegParameterDTO { BotLegGuid = Guid.NewGuid(), LegName = "Perp", ApiKeyUniqueId = anchorAccount.SWExchangeInfo.KeyDTO.UniqueId, ExchangeName = ExchangeName.SimExchange, ExchangeSite = SubWayFixture.Site, SymbolSW = perpetual.SymbolSW };
        var contra = new BotLegParameterDTO { BotLegGuid = Guid.NewGuid(), LegName = "Spot", ApiKeyUniqueId = contraAccount.SWExchangeInfo.KeyDTO.UniqueId, ExchangeName = ExchangeName.SimExchange, ExchangeSite = SubWayFixture.Site, SymbolSW = spot.SymbolSW };
        // The bot is instantiated under the contra leg's key, and error must be null before bot is
        // used.
        var (bot, error) = await _host.Engine.Get<IBotFather>().InstantiateBot(BotName.Spreader, contra.ApiKeyUniqueId);
        Assert.Null(error);
        var created = await bot!.Create(new SpreaderBotParametersDTO
        {
            BotLegParameters = new() { [anchor.BotLegGuid] = anchor, [contra.BotLegGuid] = contra },
            TotalQuantityToBuyUserCurrency = 1000m, MinClipQuantityUserCurrency = 200m, MaxClipQuantityUserCurrency = 400m,
            // Never reached: the bot only watches.
            SpreadAtWhichToBuyTakerTakerInBps = -100_000m,
        }, OrderCreationSource.Manual);
        Assert.True(created.Success, created.Exception?.Message);

        // start-monitoring answers true, and the bot's state must have left AssetsNotAssigned.
        Assert.True(await _host.Post<bool>($"api/bots/{bot.GetBotGuid()}/start-monitoring"));
        Assert.NotEqual(BotState.AssetsNotAssigned, bot.GetBotInfo().State);
        // A second start-monitoring on a bot already monitoring answers 409 Conflict.
        Assert.Equal(HttpStatusCode.Conflict, (await _host.Http.PostAsync($"api/bots/{bot.GetBotGuid()}/start-monitoring", null)).StatusCode);
        // The stop route then leaves the engine's bot in the Stopped state.
        Assert.True(await _host.Post<bool>($"api/bots/{bot.GetBotGuid()}/stop"));
        Assert.Equal(BotState.Stopped, bot.GetBotInfo().State);

        var automations = _host.Engine.Get<AutomationManager>();
        // The condition asks for a last price below 1, and the action is a 0.001 market order on
        // the contra account.
        var worker = await automations.CreateAutomation(new AutomationParameters
        {
            Name = "Never fires",
            CreationSource = OrderCreationSource.Automations,
            ConditionParameters = [new LastPriceConditionParameters { ExchangeName = ExchangeName.SimExchange, Site = SubWayFixture.Site, SymbolSW = spot.SymbolSW, TargetPrice = 1m, PriceBasedConditionOperator = PriceBasedConditionOperators.LessThan }],
            ActionParameters = [new PlaceOrderActionParameters { Account = contraAccount.SWExchangeInfo.KeyDTO, PlaceOrder = new SWPlaceMarketOrder { SymbolSW = spot.SymbolSW, Quantity = 0.001m } }],
        });
        // The latest model's Id is what the automation routes take.
        var model = await worker.GetLatestAutomationModel();
        Assert.True(await _host.Post<bool>($"api/automations/{model.Id}/start"));
        Assert.True(await _host.Post<bool>($"api/automations/{model.Id}/remove"));
        // remove drops the worker from the manager's AutomationsWorkers list, not only its running
        // state.
        Assert.DoesNotContain(automations.AutomationsWorkers, w => w.AutomationModel.Id == model.Id);
        // Starting an id that was removed answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await _host.Http.PostAsync($"api/automations/{model.Id}/start", null)).StatusCode);
    }

    [Fact]
    public async Task A_WebSocket_book_subscription_receives_the_simulated_exchange_s_book()
    {
        int bobId = await SimExchangeBobId();
        var instruments = await _host.Get<List<SWInstrumentDTO>>($"api/public/{bobId}/instruments");
        string spot = instruments.Single(i => i.SymbolExchange == "BTCUSDT").SymbolSW;
        using var socket = new ClientWebSocket();
        // The socket route is "ws" under the host's base address with the scheme changed to ws.
        var builder = new UriBuilder(new Uri(_host.Host.BaseAddress!, "ws")) { Scheme = "ws" };
        await socket.ConnectAsync(builder.Uri, CancellationToken.None);

        // The channel travels as the enum member's name, and the same string must come back in the
        // subscription response.
        var request = new SWSocketMessage
        {
            MessageId = 7,
            SubscriptionRequest = new SubscriptionRequest { BobId = bobId, Subscribe = true, Channel = nameof(SWChannel.FullOrderbookSnapshots), SymbolSW = spot },
        };
        // SerializeIgnoreNull leaves out null members, so only MessageId and the subscription
        // request are sent.
        await socket.SendAsync(Encoding.UTF8.GetBytes(SWSerializer.SerializeIgnoreNull(request)), WebSocketMessageType.Text, true, CancellationToken.None);

        // Ten seconds bound the whole wait; Receive throws once the token is cancelled.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var messages = new List<SWSocketMessage>();
        // The confirmation and the first book may come in either order.
        while (!messages.Any(m => m.FullOrderbookSnapshots is { Count: > 0 }) || !messages.Any(m => m.SubscriptionResponse != null))
        {
            // Every message is kept, including ones that are neither the response nor a book, so
            // the checks below can search the whole list.
            messages.Add(await Receive(socket, timeout.Token));
        }
        // The first subscription response must name the channel that was requested.
        Assert.Equal(request.SubscriptionRequest.Channel, messages.First(m => m.SubscriptionResponse != null).SubscriptionResponse!.Channel);
        // The first non-empty snapshot must be for the requested symbol and hold at least one bid.
        var book = messages.First(m => m.FullOrderbookSnapshots is { Count: > 0 }).FullOrderbookSnapshots![0];
        Assert.Equal(spot, book.SymbolSW);
        Assert.NotEmpty(book.Bids);
    }

    [Fact]
    public async Task A_WebSocket_message_sent_in_two_frames_is_read_whole()
    {
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new UriBuilder(new Uri(_host.Host.BaseAddress!, "ws")) { Scheme = "ws" }.Uri, CancellationToken.None);
        var ping = Encoding.UTF8.GetBytes(SWSerializer.SerializeIgnoreNull(new SWSocketMessage { PingPong = "ping" }));
        // The first 5 bytes are sent with endOfMessage false and the rest as the final frame. The
        // host must join both before parsing, or the ping would be malformed.
        await socket.SendAsync(ping.AsMemory(0, 5), WebSocketMessageType.Text, false, CancellationToken.None);
        await socket.SendAsync(ping.AsMemory(5), WebSocketMessageType.Text, true, CancellationToken.None);

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The reply is "pong", which shows the two-frame ping was read as one message.
        Assert.Equal("pong", (await Receive(socket, timeout.Token)).PingPong);
    }

    /// <summary>
    /// Appends each frame into one stream until EndOfMessage, then decodes UTF-8 and deserialises.
    /// Decoding after joining keeps a multi-byte character split across frames intact. The buffer
    /// is 1 &lt;&lt; 16 = 65,536 bytes, and longer messages just take more reads.
    /// </summary>
    private static async Task<SWSocketMessage> Receive(ClientWebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[1 << 16];
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, cancellationToken);
            // Only result.Count bytes are valid in the buffer after each read, so only those are
            // copied.
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray()).Deserialize<SWSocketMessage>()!;
    }
}
