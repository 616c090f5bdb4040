using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// The DMA window's trade ticket, made in the window's own scope with its overlay dialogs, placing
/// an order after the trade confirmation.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class TradeTicketTests
{
    private readonly TradingDesk _desk;

    public TradeTicketTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task A_limit_ticket_places_its_order_after_confirmation_and_it_shows_in_open_orders()
    {
        var (_, spot) = await _desk.GetSpot();
        var account = await _desk.LoadAccount();
        var orders = _desk.Get<OrdersDTOSource>();
        var (window, ticket) = await _desk.OpenTicket(spot, account);
        using var _ = window;
        ticket.Tickets.SelectedTradeTicket = ticket.Tickets.TradeTickets.OfType<LimitOrderTicketViewModel>().Single();
        ticket.Tickets.TicketData!.SelectedBuySell = BuySell.Buy;
        ticket.Tickets.TicketData.QuantityDefault = 0.01m;
        ticket.Tickets.TicketData.LimitPrice = 1000m;

        var shownBefore = _desk.Dialogs.Shown.Count;
        await ticket.TradeCommand.ExecuteAsync(null);

        Assert.Single(_desk.Dialogs.Shown.Skip(shownBefore));
        await TradingDesk.Eventually(() => orders.Cache.Items.Any(o => o.ApiKeyUniqueId == account.SWExchangeInfo.KeyDTO.UniqueId
            && o is { IsActive: true, Price: 1000m, QuantityExchange: 0.01m }), "The placed order was not in open orders.");
    }
}
