/*
 * Drives the REST request details view model and the socket summary grid with hand-built exchange
 * and socket-tracker objects. Their subscribe methods keep the view models' callbacks in fields,
 * so a test can push feedback, status changes and construct/destruct events as the engine would,
 * then poll the grid rows with Desk.Until. The JSON errors are looked up by the account key that
 * the exchange reports. The error detail opens through the desk's Dialogs, where it is recorded.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.RestRequestDetails;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// An account's REST request details (the requests its exchange connection reports, and the
/// responses it could not read, each of which opens in full), and the summary of the exchanges'
/// sockets.
/// </summary>
public class ExchangeDetailsTests
{
    /// <summary>
    /// An exchange connection as the engine's exchanges report to the UI: its account, and the
    /// feedback of each REST request it makes.
    /// </summary>
    private sealed class Exchange
    {
        /// <summary>
        /// Null until the view model subscribes, which is why the test calls it with !; a later
        /// Subscribe replaces the earlier callback.
        /// </summary>
        public Func<RestRequestFeedbackDTO, Task>? Feedback;

        /// <summary>
        /// Each read builds a new Stub, so the test reads it once and hands that one object to the
        /// view model.
        /// </summary>
        public ISWExchange Connection => Stub<ISWExchange>.Create(
            ("SWExchangeInfo", () => new SWExchangeInfoDTO
            {
                KeyDTO = new ApiKeyDTO { UniqueId = "key-1", AccountName = "Main", ExchangeName = ExchangeName.Bybit, Site = ExchangeSite.Production },
                LoadingStatus = SWExchangeLoadingStatus.Done,
            }),
            ("SubscribeToRestRequestFeedback", (SWSubscribeType type, Func<RestRequestFeedbackDTO, Task> callback, SWOriginScope _) =>
            {
                // Any other subscribe type leaves the kept callback as it is, and the call still
                // answers true.
                if (type == SWSubscribeType.Subscribe) Feedback = callback;
                return Task.FromResult(true);
            }));
    }

    [Fact]
    public async Task RequestsAndUnreadableResponsesAreShown()
    {
        await using var desk = await Desk.StartAsync();
        var exchange = new Exchange();
        // The JSON text stops mid-object; the detail shown later must carry both this endpoint and
        // the exception message.
        var unreadable = new JsonError(new QueryParametersLite { EndPoint = "/v5/order/realtime" }, "{\"retCode\":", new FormatException("Unexpected end"));
        // The error list is returned only for "key-1", the UniqueId in the exchange's KeyDTO; any
        // other key gets an empty list, so a wrong key would leave Errors empty and the wait below
        // would time out.
        using var details = new RestRequestDetailsViewModel(exchange.Connection,
            Stub<IJsonErrors>.Create(("GetJsonErrors", (string key) => key == "key-1" ? new List<JsonError> { unreadable } : [])));
        Assert.Equal(("Main", ExchangeName.Bybit), (details.AccountName, details.Exchange));

        // One OK and one TooManyRequests response; both become rows, whatever their status code.
        await exchange.Feedback!(new RestRequestFeedbackDTO(1, "GET /v5/position/list", "positions") { StatusCode = System.Net.HttpStatusCode.OK });
        await exchange.Feedback!(new RestRequestFeedbackDTO(2, "POST /v5/order/create", "orders") { StatusCode = System.Net.HttpStatusCode.TooManyRequests });
        await Desk.Until(() => details.RestRequests.DataGrid.Rows.Count == 2);
        var messages = details.RestRequests.DataGrid.Rows.Select(row => ((RestRequestFeedbackDTO)((VirtualGrid.Common.IRowViewModel)row).Model).Message);
        // Order() sorts the messages, so only the set of rows is compared and not their grid
        // order; "GET" sorts before "POST".
        Assert.Equal(["GET /v5/position/list", "POST /v5/order/create"], messages.Order());

        // The unreadable response is picked up within a second and opens in full.
        await Desk.Until(() => details.Errors.Count == 1);
        // The desk's default Answer presses Yes, which closes the dialog, but it stays in Shown;
        // Single holds because nothing else opened a dialog on this desk.
        await details.ShowJsonErrorDetailCommand.ExecuteAsync(details.Errors[0]);
        var dialog = Assert.Single(desk.Dialogs.Shown);
        Assert.Equal("Json Error Detail", dialog.Title);
        var text = Assert.IsType<MITEVEX.Core.ViewModels.ViewModels.Dialogs.TextMessageViewModel>(dialog.Content).TextMessage;
        Assert.Contains("/v5/order/realtime", text);
        Assert.Contains("Unexpected end", text);
    }

    /// <summary>
    /// The engine's record of open exchange sockets.
    /// </summary>
    private sealed class Sockets
    {
        /// <summary>
        /// GetConstructedBosSockets returns a ToDictionary copy of this map, so removing a socket
        /// later does not change a copy handed out earlier.
        /// </summary>
        public Dictionary<Guid, IBosSocket> Open { get; } = [];
        /// <summary>
        /// Set only once the grid subscribes; a socket constructed before that raises no event.
        /// </summary>
        public Func<BosSocketConstructedOrDestructed, Task>? Changed;
        /// <summary>
        /// One status callback per socket id, replaced whenever that socket is subscribed again.
        /// </summary>
        public Dictionary<Guid, Func<BosSocketStatusDTO, Task>> StatusChanged { get; } = [];

        public IBosSocketTracker Tracker => Stub<IBosSocketTracker>.Create(
            ("GetConstructedBosSockets", () => Open.ToDictionary()),
            ("SubscribeToBosSocketConstructedOrDestructed", (SWSubscribeType _, Func<BosSocketConstructedOrDestructed, Task> callback) => Changed = callback));

        /// <summary>
        /// Adds a Bybit socket for account "Main" under a fresh id, then announces it as
        /// constructed if a subscriber exists.
        /// </summary>
        public async Task Construct(string name)
        {
            var id = Guid.NewGuid();
            Open[id] = Stub<IBosSocket>.Create(
                ("Id", () => id), ("Name", () => name), ("Exchange", () => ExchangeName.Bybit), ("AccountName", () => "Main"),
                ("WsBaseUrl", () => "wss://stream.bybit.example"),
                ("GetStatusDTO", () => new BosSocketStatusDTO { SocketId = id }),
                ("SubscribeToStatusChanged", (SWSubscribeType _, Func<BosSocketStatusDTO, Task> callback) => StatusChanged[id] = callback));
            if (Changed != null)
                await Changed(new BosSocketConstructedOrDestructed { BosSocketId = id, Constructed = true });
        }
    }

    [Fact]
    public async Task TheSocketSummaryFollowsTheSocketsTheExchangesOpen()
    {
        await using var desk = await Desk.StartAsync();
        var sockets = new Sockets();
        // Built before the grid exists, so Changed is still null and this socket can reach the
        // grid only through GetConstructedBosSockets.
        await sockets.Construct("public trades");
        var grid = new MITEVEX.ViewModels.ViewModels.SocketSummary.BosSocketsGridViewModel(
            new MITEVEX.ViewModels.Services.BosSocketModelSource(sockets.Tracker), new VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration.DataGridConfigurationManager());
        await grid.InitializeAsync();
        IEnumerable<MITEVEX.ViewModels.Models.BosSocketModel> Shown() =>
            grid.DataGrid.Rows.Select(row => (MITEVEX.ViewModels.Models.BosSocketModel)((VirtualGrid.Common.IRowViewModel)row).Model);
        await Desk.Until(() => Shown().Count() == 1);

        await sockets.Construct("private orders");
        await Desk.Until(() => Shown().Count() == 2);
        Assert.Equal(["private orders", "public trades"], Shown().Select(x => x.Name).Order());

        var orders = sockets.Open.Single(x => x.Value.Name == "private orders").Key;
        // Goes through the callback kept for this socket alone: IsConnected true and
        // ReConnectionCount 2 should show on its row only.
        await sockets.StatusChanged[orders](new BosSocketStatusDTO { SocketId = orders, IsConnected = true, ReConnectionCount = 2 });
        await Desk.Until(() => Shown().Single(x => x.Name == "private orders").IsConnected);
        Assert.Equal(2, Shown().Single(x => x.Name == "private orders").ReConnectionCount);

        // Removed from Open first, so a fresh read of constructed sockets agrees with the
        // destructed event that follows.
        sockets.Open.Remove(orders);
        await sockets.Changed!(new BosSocketConstructedOrDestructed { BosSocketId = orders, Constructed = false });
        await Desk.Until(() => Shown().Count() == 1);
        // Stops the grid once the row count is back to one.
        await grid.StopAsync();
    }
}
