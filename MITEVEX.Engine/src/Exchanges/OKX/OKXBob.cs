/*
 * Turns the venue's listings and tickers into the engine's instruments and tickers.
 * LoadSWInstruments reads the listings cached by OKXMarketDataProvider, keeps only the live ones
 * and builds each one with CreateSWInstrument. Tickers come from REST, either one instrument or
 * every type in InstrumentTypes, or from the stream, and all of them pass through ToVenueTicker
 * and then WithKind. WithKind fills in a derivative's kind from the same cached listings, so
 * tickers are classified only for symbols loaded by the provider's last UpdateInstruments.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Utilities;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using SWInstrument = MITEVEX.Engine.Models.Public.SWInstrument;

namespace MITEVEX.Engine.Exchanges.OKX
{
    /// <summary>
    /// OKX's live listings in the engine's terms: spot pairs, and linear or inverse swaps and
    /// futures traded in contracts of ctVal ctValCcy each.
    /// </summary>
    public class OKXBob : VenueTickerBob
    {
        public OKXBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
        {
        }

        /// <summary>
        /// The provider must be an OKXMarketDataProvider; otherwise the cast throws
        /// InvalidCastException on first use.
        /// </summary>
        private OKXMarketDataProvider Provider => (OKXMarketDataProvider)MarketDataProvider;

        /// <summary>
        /// SPOT maps to Spot; any other type maps to InverseDerivative only for contract type
        /// "inverse", and to LinearDerivative for anything else, null included.
        /// </summary>
        private static ExchangeInstrumentKind Kind(string instrumentType, string? contractType)
            => instrumentType == nameof(OKXInstrumentType.SPOT) ? ExchangeInstrumentKind.Spot
                : contractType == "inverse" ? ExchangeInstrumentKind.InverseDerivative : ExchangeInstrumentKind.LinearDerivative;

        protected override Task<List<SWInstrument>> LoadSWInstruments()
        {
            // Works from the cached listings only and makes no request here; an empty cache yields
            // an empty list.
            return Task.FromResult(Provider.Instruments.Values.Where(i => i.InstrumentStatus == "live").Select(CreateSWInstrument).ToList());
        }

        private SWInstrument CreateSWInstrument(OKX_Instrument instrument)
        {
            bool spot = instrument.InstrumentType == nameof(OKXInstrumentType.SPOT);
            // Derivatives name their pair in the instrument family, as in "BTC-USDT".
            string[] pair = (spot ? $"{instrument.BaseCurrency}-{instrument.QuoteCurrency}" : instrument.InstrumentFamily ?? instrument.Underlying ?? "").Split('-');
            // When no pair can be read, the split gives [""], which leaves both base and quote
            // empty.
            var kind = Kind(instrument.InstrumentType, instrument.ContractType);
            bool expiring = instrument.InstrumentType == nameof(OKXInstrumentType.FUTURES);
            // The kind is Spot for spot, Future only for FUTURES, and Perp for every other
            // derivative type, such as SWAP.
            return NewSWInstrument(instrument.InstrumentId, pair[0], pair.Length > 1 ? pair[1] : "", kind, spot ? InstrumentKind.Spot : expiring ? InstrumentKind.Future : InstrumentKind.Perp, swInstrument =>
            {
                swInstrument.ExchangeTradingView = "OKX";
                swInstrument.MinQuantity = instrument.MinimumOrderSize;
                swInstrument.MaxQuantityLimit = instrument.MaxLimitOrderSize;
                swInstrument.MaxQuantityMarket = instrument.MaxMarketOrderSize;
                swInstrument.QuantityStepSize = instrument.LotSize;
                swInstrument.PriceStepSize = instrument.TickSize;
                swInstrument.PostOnlySupported = true;
                swInstrument.CanDoNativeAmendOrder = true;
                swInstrument.SupportedTimeInForce = [TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel, TimeInForce.FillOrKill];
                if (!spot)
                {
                    swInstrument.SettlementCurrency = instrument.SettleCurrency;
                    swInstrument.DefaultQuantityCurrencyType = CurrencyType.Contracts;
                    // A missing contract multiplier counts as 1: ctVal 0.01 with no ctMult gives a
                    // multiplier of 0.01.
                    swInstrument.Multiplier = instrument.ContractValue * (instrument.ContractMultiplier ?? 1);
                    // The multiplier is in quote units when ctValCcy equals the instrument's quote
                    // currency, as with "USD" on a BTC-USD inverse contract; otherwise it is in
                    // base units.
                    swInstrument.MultiplierCurrencyType = instrument.ContractValueCurrency == swInstrument.QuoteCurrency ? CurrencyType.Quote : CurrencyType.Base;
                    swInstrument.ReduceOnlyTIFSupported = [TimeInForce.GoodTillCancel, TimeInForce.ImmediateOrCancel, TimeInForce.FillOrKill];
                    swInstrument.ReduceOnlyMarketSupported = true;
                    swInstrument.MarginModeRequired = true;
                    // Only futures with a positive expiry time in milliseconds get an expiry;
                    // swaps and a missing or zero time leave it null.
                    swInstrument.ExpiryDateTime = expiring && instrument.ExpiryTime is > 0 ? TimeUtils.DateTimeFromMilliseconds(instrument.ExpiryTime.Value) : null;
                }
            });
        }

        /// <summary>
        /// Kind is left as None for derivatives so that WithKind can resolve it from the listing.
        /// </summary>
        private static VenueTicker ToVenueTicker(OKX_Ticker ticker) => new()
        {
            Symbol = ticker.InstId,
            Kind = ticker.InstType == nameof(OKXInstrumentType.SPOT) ? ExchangeInstrumentKind.Spot : ExchangeInstrumentKind.None,
            LastPrice = ticker.Last,
            Bid = ticker.BidPx,
            BidSize = ticker.BidSz,
            Ask = ticker.AskPx,
            AskSize = ticker.AskSz,
            Volume24h = ticker.InstType == nameof(OKXInstrumentType.SPOT) ? ticker.Vol24h : ticker.VolCcy24h,
            High24h = ticker.High24h,
            Low24h = ticker.Low24h,
            Change24h = ticker.Open24h is > 0 && ticker.Last != null ? ticker.Last / ticker.Open24h - 1 : null,
        };

        /// <summary>
        /// Tickers carry no contract type, so a derivative's kind is taken from its listing.
        /// </summary>
        private VenueTicker WithKind(VenueTicker ticker)
        {
            // A symbol missing from the listings keeps the kind None.
            if (ticker.Kind == ExchangeInstrumentKind.None && Provider.Instruments.TryGetValue(ticker.Symbol, out var instrument))
            {
                ticker.Kind = Kind(instrument.InstrumentType, instrument.ContractType);
            }
            return ticker;
        }

        protected override async Task<List<VenueTicker>> LoadTickers(SWInstrument? swInstrument)
        {
            if (swInstrument != null)
            {
                // A single instrument goes through GetTicker, which throws when no ticker is
                // returned.
                return [WithKind(ToVenueTicker(await Provider.GetTicker(swInstrument.SymbolExchange)))];
            }
            var tickers = new List<VenueTicker>();
            // One request per type in InstrumentTypes order (spot, swaps, futures), awaited one
            // after another.
            foreach (var instrumentType in OKXMarketDataProvider.InstrumentTypes)
            {
                tickers.AddRange((await Provider.GetTickers(instrumentType)).Select(t => WithKind(ToVenueTicker(t))));
            }
            return tickers;
        }

        /// <summary>
        /// Stream tickers are converted exactly as REST ones are, so both kinds of source give the
        /// same kinds and volumes.
        /// </summary>
        protected override Task SubscribeToTickers(SWSubscribeType subscribeType, SWInstrument swInstrument, Func<VenueTicker, Task> handler)
            => Provider.SubscribeToTicker(subscribeType, swInstrument.SymbolExchange, ForVenueTickers<OKX_Ticker>(handler, t => WithKind(ToVenueTicker(t))));
    }
}
