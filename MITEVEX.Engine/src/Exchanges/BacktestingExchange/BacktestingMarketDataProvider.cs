using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.BacktestingExchange
{
    /// <summary>
    /// One instrument a backtest trades. Quantities are in the base currency.
    /// </summary>
    public record BacktestingInstrument
    {
        public string SymbolExchange { get; init; } = string.Empty;
        public string BaseCurrency { get; init; } = string.Empty;
        public string QuoteCurrency { get; init; } = string.Empty;
        /// <summary>
        /// Empty for spot; a perpetual settles in it.
        /// </summary>
        public string SettlementCurrency { get; init; } = string.Empty;
        public InstrumentKind InstrumentKind { get; init; } = InstrumentKind.Perpetual;
        public decimal PriceStepSize { get; init; } = 0.01m;
        public decimal QuantityStepSize { get; init; } = 0.001m;
        public decimal MinQuantity { get; init; } = 0.001m;
    }

    /// <summary>
    /// A backtest's market: the instruments and candles it was given. Nothing is fetched.
    /// </summary>
    public class BacktestingMarketDataProvider : MarketDataProviderBase
    {
        public BacktestingMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public SWConcDictionary<string, BacktestingInstrument> Instruments { get; } = new();

        /// <summary>
        /// Key: exchange symbol and interval; candles in start order.
        /// </summary>
        private readonly SWConcDictionary<(string SymbolExchange, Interval Interval), List<MarketCandleDTO>> _candles = new();

        public override async Task Init()
        {
            await Requestor.Init();
        }

        public void SetInstruments(IEnumerable<BacktestingInstrument> instruments)
        {
            Instruments.UpdateToOnly(instruments.ToDictionary(i => i.SymbolExchange));
        }

        /// <summary>
        /// Replaces the instrument's candles for the interval.
        /// </summary>
        public void SetCandles(string symbolExchange, Interval interval, IEnumerable<MarketCandleDTO> candles)
        {
            _candles[(symbolExchange, interval)] = candles.OrderBy(c => c.StartDateTimeUTC).ToList();
        }

        public List<MarketCandleDTO> GetCandles(string symbolExchange, Interval interval, DateTime fromUTC, DateTime toUTC)
        {
            return _candles.TryGetValue((symbolExchange, interval), out var candles)
                ? candles.Where(c => c.StartDateTimeUTC >= fromUTC && c.StartDateTimeUTC <= toUTC).ToList()
                : new List<MarketCandleDTO>();
        }

        public List<Interval> GetIntervals(string symbolExchange)
        {
            return _candles.Keys.Where(k => k.SymbolExchange == symbolExchange).Select(k => k.Interval).Distinct().ToList();
        }
    }
}
