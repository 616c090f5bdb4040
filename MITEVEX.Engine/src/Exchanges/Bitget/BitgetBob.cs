/*
 * Turns Bitget's public data into engine instruments and venue tickers. LoadSWInstruments reads
 * the provider's cached spot pairs and USDT-FUTURES contracts: online spot pairs become Spot
 * instruments and "normal" contracts become linear perps. Ticker loading and ticker subscriptions
 * go through the provider's REST and stream calls. Each Bitget_Ticker is converted by
 * ToVenueTicker, with its kind supplied by the caller. An instrument's ExchangeInstrumentKind
 * chooses the Bitget product: Spot maps to SPOT and every other kind maps to USDT-FUTURES.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;

namespace MITEVEX.Engine.Exchanges.Bitget
{
    /// <summary>
    /// Bitget's online spot pairs and normal USDT-margined perpetuals in the engine's terms.
    /// </summary>
    public class BitgetBob : VenueTickerBob
    {
        public BitgetBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        /// <summary>
        /// Throws InvalidCastException if the base was built with a different provider type.
        /// </summary>
        private BitgetMarketDataProvider Provider => (BitgetMarketDataProvider)MarketDataProvider;

        /// <summary>
        /// Converts a count of decimal places to a step size. For example, 2 gives 1 / 100 = 0.01,
        /// and 0 gives 1.
        /// </summary>
        private static decimal DecimalsToStepSize(int decimals) => 1m / (decimal)Math.Pow(10, decimals);

        /// <summary>
        /// Perps are created as LinearDerivative, so falling through to USDT-FUTURES sends them to
        /// the futures product.
        /// </summary>
        private static string Product(SWInstrument swInstrument) => swInstrument.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot ? BitgetMarketDataProvider.Spot : BitgetMarketDataProvider.UsdtFutures;

        protected override Task<List<SWInstrument>> LoadSWInstruments()
        {
            // Reads SpotSymbols, which the provider fills in its Init; until then this yields no
            // instruments. The status must be exactly "online".
            var spot = Provider.SpotSymbols.Values.Where(s => s.Status == "online").Select(s =>
                NewSWInstrument(s.Symbol, s.BaseCoin, s.QuoteCoin, ExchangeInstrumentKind.Spot, InstrumentKind.Spot, swInstrument =>
                {
                    swInstrument.ExchangeTradingView = "BITGET";
                    swInstrument.MinQuantity = s.MinTradeAmount;
                    // MinTradeUSDT is a value in USDT, so MinValueCurrency is set to match.
                    swInstrument.MinValue = s.MinTradeUSDT;
                    swInstrument.MinValueCurrency = "USDT";
                    swInstrument.QuantityStepSize = DecimalsToStepSize(s.QuantityPrecision);
                    swInstrument.PriceStepSize = DecimalsToStepSize(s.PricePrecision);
                    swInstrument.PostOnlySupported = true;
                }));
            // Contracts holds only the USDT-FUTURES product type, filtered here to SymbolStatus
            // "normal".
            var perps = Provider.Contracts.Values.Where(c => c.SymbolStatus == "normal").Select(c =>
                NewSWInstrument(c.Symbol, c.BaseCoin, c.QuoteCoin, ExchangeInstrumentKind.LinearDerivative, InstrumentKind.Perp, swInstrument =>
                {
                    swInstrument.ExchangeTradingView = "BITGET";
                    swInstrument.SettlementCurrency = c.QuoteCoin;
                    swInstrument.MinQuantity = c.MinTradeNum;
                    // SizeMultiplier is used directly as the step. Spot steps, by contrast, are
                    // derived from a decimal count.
                    swInstrument.QuantityStepSize = c.SizeMultiplier;
                    swInstrument.PriceStepSize = DecimalsToStepSize(c.PricePlace);
                    // FundInterval is multiplied by 60 to give minutes, so 8 becomes 480.
                    swInstrument.FundingIntervalInMinutes = c.FundInterval * 60;
                    swInstrument.PostOnlySupported = true;
                    swInstrument.ReduceOnlyMarketSupported = true;
                    swInstrument.MarginModeRequired = true;
                }));
            return Task.FromResult(spot.Concat(perps).ToList());
        }

        /// <summary>
        /// Bitget_Ticker does not carry its product, so Kind comes from the caller. Volume24h is
        /// taken from BaseVolume and OpenInterest from HoldingAmount.
        /// </summary>
        private static VenueTicker ToVenueTicker(Bitget_Ticker ticker, ExchangeInstrumentKind kind) => new()
        {
            Symbol = ticker.Name,
            Kind = kind,
            LastPrice = ticker.LastPr,
            MarkPrice = ticker.MarkPrice,
            IndexPrice = ticker.IndexPrice,
            Bid = ticker.BidPr,
            BidSize = ticker.BidSz,
            Ask = ticker.AskPr,
            AskSize = ticker.AskSz,
            Volume24h = ticker.BaseVolume,
            High24h = ticker.High24h,
            Low24h = ticker.Low24h,
            Change24h = ticker.Change24h,
            OpenInterest = ticker.HoldingAmount,
            FundingRate = ticker.FundingRate,
        };

        protected override async Task<List<VenueTicker>> LoadTickers(SWInstrument? swInstrument)
        {
            // With an instrument, this is a single REST call for its product and symbol. Without
            // one, it makes two calls, one per product, and returns spot tickers first.
            if (swInstrument != null)
            {
                return (await Provider.GetTickers(Product(swInstrument), swInstrument.SymbolExchange)).Select(t => ToVenueTicker(t, swInstrument.ExchangeInstrumentKind)).ToList();
            }
            var spot = (await Provider.GetTickers(BitgetMarketDataProvider.Spot)).Select(t => ToVenueTicker(t, ExchangeInstrumentKind.Spot));
            // Every USDT-FUTURES ticker is tagged LinearDerivative, matching the kind given to
            // perps in LoadSWInstruments.
            var perps = (await Provider.GetTickers(BitgetMarketDataProvider.UsdtFutures)).Select(t => ToVenueTicker(t, ExchangeInstrumentKind.LinearDerivative));
            return spot.Concat(perps).ToList();
        }

        /// <summary>
        /// ForVenueTickers wraps the handler so each streamed Bitget_Ticker is converted with the
        /// instrument's own kind before the handler sees it.
        /// </summary>
        protected override Task SubscribeToTickers(SWSubscribeType subscribeType, SWInstrument swInstrument, Func<VenueTicker, Task> handler)
            => Provider.SubscribeToTicker(subscribeType, Product(swInstrument), swInstrument.SymbolExchange, ForVenueTickers<Bitget_Ticker>(handler, t => ToVenueTicker(t, swInstrument.ExchangeInstrumentKind)));
    }
}
