/*
 * Receiver contract for one API key's private data. Balances, positions, orders and fills arrive
 * as lists, while reconnect-limit, instrument, rate-limit, exchange-info and requestor-health
 * notices arrive as single objects.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSidePrivatePipeline
{
    internal Task HandleBalances(List<SWBalanceDTO> balances);
    internal Task HandlePositions(List<SWPositionAPIDTO> positions);
    internal Task HandleOrders(List<SWOrderAPIDTO> orders);
    internal Task HandleFills(List<SWFillAPIDTO> fills);
    internal Task HandleReconFeedback(ReconTriesExceeded reconTriesExceeded);
    internal Task HandleAccountInstruments(AccountInstrumentsNotification accountInstruments);
    internal Task HandleRateLimit(RateLimitSnapshotDTO rateLimit);
    internal Task HandleSWExchangeInfo(SWExchangeInfoDTO swExchangeInfo);
    internal Task HandleRequestorHealth(RequestorHealthDTO requestorHealth);
    /// <summary>
    /// REST request feedback also arrives as a list; the public pipeline declares a handler with
    /// the same signature.
    /// </summary>
    internal Task HandleRestRequestFeedback(List<RestRequestFeedbackDTO> feedback);
}
