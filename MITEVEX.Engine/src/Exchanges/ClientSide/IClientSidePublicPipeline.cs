/*
 * Receiver contract for public market data. It has one async handler each for converter prices,
 * best bid and offer, full orderbook snapshots and deltas, candles, prices, trade metadata, trades
 * and bob info. It also has the same REST-feedback and rate-limit handlers as the private
 * pipeline.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.ClientSide;

internal interface IClientSidePublicPipeline
{
    internal Task HandleCurrencyConverterPrice(CurrencyConverterPrice ccp);
    internal Task HandleBBO(BBODTO bbo);
    internal Task HandleFullOrderbookSnapshots(OrderBookSnapshot obs);
    internal Task HandleFullOrderbookDeltas(SWOrderBookUpdate obu);
    internal Task HandleMarketCandle(MarketCandleDTO mc);
    internal Task HandleSWPrice(SWPriceDTO swp);
    internal Task HandleSWTradeMetadatum(SWTradeMetadatumDTO tm);
    internal Task HandleSWTrade(SWTradeDTO swt);
    internal Task HandleBobInfo(BobInfoDTO bobInfo);
    internal Task HandleRestRequestFeedback(List<RestRequestFeedbackDTO> feedback);
    internal Task HandleRateLimit(RateLimitSnapshotDTO rateLimit);
}
