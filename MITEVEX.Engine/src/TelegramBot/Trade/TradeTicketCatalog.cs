/*
 * Registers the four order tickets the Telegram trade flow offers (limit, market, SmartTWAP and
 * Adaptive Chase) and looks them up by TicketType. Each nested ticket reports its display name,
 * whether it uses a quantity and best bid/offer data, which execution algo runs it (if any),
 * whether the user's credentials permit it on an exchange, and whether reduce-only applies to an
 * instrument. Limit and market tickets need full-trade permission, while the two algo tickets need
 * permission for their own algo. Reduce-only is allowed on any ticket when the instrument is in
 * hedge mode; otherwise each ticket applies its own rule.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot.Trade;

public sealed class TradeTicketCatalog
{
    private readonly IReadOnlyDictionary<TicketType, ITradeTicket> _tickets;

    public TradeTicketCatalog()
    {
        ITradeTicket[] tickets =
        [
            new LimitTicket(),
            new MarketTicket(),
            new SmartTwapTicket(),
            new AdaptiveChaseTicket()
        ];

        // ToDictionary throws if two tickets report the same Type, so each TicketType may be
        // registered only once.
        _tickets = tickets.ToDictionary(x => x.Type);
    }

    /// <summary>
    /// Throws KeyNotFoundException for a TicketType with no registered ticket; IsVisibleInTelegram
    /// returns false in that case instead.
    /// </summary>
    public ITradeTicket Get(TicketType type) => _tickets[type];

    /// <summary>
    /// Builds a new list on every access, ordered by the TicketType enum value rather than by
    /// registration order.
    /// </summary>
    public IReadOnlyList<ITradeTicket> VisibleInTelegram =>
        _tickets.Values.Where(x => x.IsVisibleInTelegram).OrderBy(x => x.Type).ToList();

    public bool IsVisibleInTelegram(TicketType type) => _tickets.TryGetValue(type, out ITradeTicket ticket) && ticket.IsVisibleInTelegram;

    /// <summary>
    /// Checks permission from the algo name alone and consults no ticket, so it can answer for any
    /// ExecutionAlgoName.
    /// </summary>
    public bool IsAvailable(ICredentials credentials, ExecutionAlgoName algoName, ExchangeName exchangeName) =>
        credentials.GetPermissionedExchangesForAlgo(algoName).Contains(exchangeName);

    private sealed class LimitTicket : ITradeTicket
    {
        public TicketType Type => TicketType.Limit;
        public string DisplayName => "Limit";
        public bool IsVisibleInTelegram => true;
        public bool IsExecutable => true;
        public bool UsesQuantity => true;
        public bool UsesBboForQuantity => false;
        public ExecutionAlgoName? AlgoName => null;

        public bool IsAvailable(ICredentials credentials, ExchangeName exchangeName) =>
            credentials.GetPermissionedFullTradeExchanges().Contains(exchangeName);

        /// <summary>
        /// Outside hedge mode, limit reduce-only needs a chosen time in force listed in
        /// ReduceOnlyTIFSupported; with none chosen, only hedge mode qualifies.
        /// </summary>
        public bool SupportsReduceOnly(
            AccountInstrumentDTO instrument,
            IExecutionAlgoHelper a,
            TimeInForce? timeInForce) =>
            instrument.HedgeMode || (timeInForce is not null && instrument.ReduceOnlyTIFSupported.Contains(timeInForce.Value));
    }

    private sealed class MarketTicket : ITradeTicket
    {
        public TicketType Type => TicketType.Market;
        public string DisplayName => "Market";
        public bool IsVisibleInTelegram => true;
        public bool IsExecutable => true;
        public bool UsesQuantity => true;
        /// <summary>
        /// Unlike limit, market works out its quantity with best bid/offer data.
        /// </summary>
        public bool UsesBboForQuantity => true;
        public ExecutionAlgoName? AlgoName => null;

        public bool IsAvailable(ICredentials credentials, ExchangeName exchangeName) =>
            credentials.GetPermissionedFullTradeExchanges().Contains(exchangeName);

        /// <summary>
        /// Time in force plays no part here; reduce-only depends on hedge mode or the instrument's
        /// ReduceOnlyMarketSupported flag.
        /// </summary>
        public bool SupportsReduceOnly(
            AccountInstrumentDTO instrument,
            IExecutionAlgoHelper a,
            TimeInForce? _) =>
            instrument.HedgeMode || instrument.ReduceOnlyMarketSupported;
    }

    private sealed class SmartTwapTicket : ITradeTicket
    {
        public TicketType Type => TicketType.SmartTWAP;
        public string DisplayName => "SmartTWAP";
        public bool IsVisibleInTelegram => true;
        public bool IsExecutable => true;
        public bool UsesQuantity => true;
        public bool UsesBboForQuantity => true;
        public ExecutionAlgoName? AlgoName => ExecutionAlgoName.SmartTWAP;

        public bool IsAvailable(ICredentials credentials, ExchangeName exchangeName) =>
            credentials.GetPermissionedExchangesForAlgo(ExecutionAlgoName.SmartTWAP).Contains(exchangeName);

        /// <summary>
        /// Outside hedge mode, this defers to the execution-algo helper's SmartTWAP rule for the
        /// instrument; time in force plays no part.
        /// </summary>
        public bool SupportsReduceOnly(
            AccountInstrumentDTO instrument,
            IExecutionAlgoHelper executionAlgoHelper,
            TimeInForce? a) =>
            instrument.HedgeMode || executionAlgoHelper.ReduceOnlySupportedForAlgo(ExecutionAlgoName.SmartTWAP, instrument);
    }

    private sealed class AdaptiveChaseTicket : ITradeTicket
    {
        public TicketType Type => TicketType.AdaptiveChase;
        public string DisplayName => "Adaptive Chase";
        public bool IsVisibleInTelegram => true;
        public bool IsExecutable => true;
        public bool UsesQuantity => true;
        public bool UsesBboForQuantity => true;
        public ExecutionAlgoName? AlgoName => ExecutionAlgoName.AdapativeChase;

        public bool IsAvailable(ICredentials credentials, ExchangeName exchangeName) =>
            credentials.GetPermissionedExchangesForAlgo(ExecutionAlgoName.AdapativeChase).Contains(exchangeName);

        /// <summary>
        /// Same shape as SmartTWAP, but asks the helper about the AdapativeChase algo.
        /// </summary>
        public bool SupportsReduceOnly(
            AccountInstrumentDTO instrument,
            IExecutionAlgoHelper executionAlgoHelper,
            TimeInForce? a) =>
            instrument.HedgeMode || executionAlgoHelper.ReduceOnlySupportedForAlgo(ExecutionAlgoName.AdapativeChase, instrument);
    }
}
