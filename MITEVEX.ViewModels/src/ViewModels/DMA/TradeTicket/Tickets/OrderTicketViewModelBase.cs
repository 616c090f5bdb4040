/*
 * Abstract base for order tickets that adds a fixed reduce-only help text. It keeps
 * IsTicketEnabledForUserOnExchange true only while the selected instrument's exchange name is
 * among the user's permissioned full-trade exchanges.
 */
using System;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using ReactiveUI;
using MITEVEX.Models.UIModels;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Tickets;

public abstract class OrderTicketViewModelBase
    : TicketViewModelBase
{
    #region Public Properties
    public string ReduceOnlyInformation { get; } = "Places a reduce only order.";
    #endregion

    #region Constructor

    protected OrderTicketViewModelBase(TicketDataViewModel ticketData,
                                       TicketsPurpose purpose)
        : base(ticketData, purpose)
    {
        // Re-checks on every exchange name change; the subscription is added to the base's
        // _disposable, so the base Dispose ends it.
        this
            .WhenAnyValue(x => x.TicketData.SelectedInstrument.ExchangeName)
            .Select(x => Credentials.GetPermissionedFullTradeExchanges().Contains(x))
            .BindTo(this, x => x.IsTicketEnabledForUserOnExchange)
            .DisposeWith(_disposable);
    }

    #endregion
}
