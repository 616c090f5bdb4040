/*
 * Holds one user's mutable state while browsing instruments and drafting an order ticket in the
 * Telegram bot: exchange and instrument filters, paging and search, the chosen instrument, the
 * ticket fields, and the latest best bid/offer feed. DraftRevision counts edits to the draft.
 * ConfirmationRevision and ConfirmationTicket record a pending confirmation. Both ResetTicket and
 * MarkDraftChanged raise the revision and clear that confirmation.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.TelegramBot.Trade;

public sealed class TradeSession
{
    public ISWExchange Exchange { get; set; }

    public InstrumentFilter Kind { get; set; }

    public bool FavouritesOnly { get; set; }

    public bool USDT { get; set; }
    public bool USDC { get; set; }
    public bool Other { get; set; }

    public int Page { get; set; }

    public bool WaitingForSearch { get; set; }
    public string Search { get; set; } = string.Empty;

    public AccountInstrumentDTO SelectedInstrument { get; set; }
    public string DirectInstrumentSymbolSW { get; set; }
    public string DirectEntryBackCallbackData { get; set; }

    public Dictionary<string, string> AccountSelectionTokens { get; } = [];

    public TicketType SelectedTicket { get; set; } = TicketType.Limit;

    public TicketType DynamicTicket { get; set; } = TicketType.SmartTWAP;

    public bool TicketSelectorExpanded { get; set; }

    public BuySell SelectedBuySell { get; set; } = BuySell.Buy;

    public decimal? TargetValueInUserCurrency { get; set; }

    public decimal? LimitQuantity { get; set; }
    public decimal? LimitPrice { get; set; }
    public TimeInForce? SelectedTimeInForce { get; set; }

    public bool ReduceOnly { get; set; }

    public bool PostOnly { get; set; }

    public decimal? SmartTwapTimeMinutes { get; set; }
    /// <summary>
    /// ResetTicket restores this same 0.05 default, so the two values must be changed together.
    /// </summary>
    public decimal SmartTwapDeviation { get; set; } = 0.05m;
    public AggressionLevel AdaptiveChaseStrategy { get; set; } = AggressionLevel.Standard;

    public TicketInput PendingInput { get; set; } = TicketInput.None;

    public BBODTO Bbo { get; set; }
    public string BboSymbol { get; set; }
    public Func<BBODTO, Task> BboCallback { get; set; }
    public long DraftRevision { get; set; }
    public long? ConfirmationRevision { get; set; }
    public TicketType? ConfirmationTicket { get; set; }

    /// <summary>
    /// Restores every draft field to its starting default. The exchange, filters, page, search,
    /// chosen instrument and account tokens are left as they are. Bbo is cleared, while BboSymbol
    /// and BboCallback are kept.
    /// </summary>
    public void ResetTicket()
    {
        SelectedTicket = TicketType.Limit;
        DynamicTicket = TicketType.SmartTWAP;
        TicketSelectorExpanded = false;
        SelectedBuySell = BuySell.Buy;
        TargetValueInUserCurrency = null;
        LimitQuantity = null;
        LimitPrice = null;
        SelectedTimeInForce = null;
        ReduceOnly = false;
        PostOnly = false;
        SmartTwapTimeMinutes = null;
        SmartTwapDeviation = 0.05m;
        AdaptiveChaseStrategy = AggressionLevel.Standard;
        PendingInput = TicketInput.None;
        Bbo = null;
        // The counter is incremented rather than reset, so a revision read before the reset
        // differs from every later one.
        DraftRevision++;
        ConfirmationRevision = null;
        ConfirmationTicket = null;
    }

    public void MarkDraftChanged()
    {
        DraftRevision++;
        ConfirmationRevision = null;
        ConfirmationTicket = null;
    }
}
