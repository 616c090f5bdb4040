/*
 * Contract for a per-exchange data and engine service, identified by Id, ExchangeName and
 * ExchangeSite. It gives reference data for currencies, instruments and converter prices, both as
 * lookups and as delta subscriptions. It also gives funding and candle history, live streams for
 * BBO, order books, candles, prices and trades, and engine feeds. Init is its lifecycle call, and
 * as an IDisposable it is released through Dispose. Each subscription takes a Task-returning
 * callback and an SWSubscribeType.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    public interface IBob : IDisposable
    {
        int Id { get; }
        ExchangeName ExchangeName { get; }
        ExchangeSite ExchangeSite { get; }

        // lifecycle
        Task Init();

        // base data
        List<SWCurrencyDTO> GetSWCurrencies();
        /// <summary>
        /// These lookups follow the usual Try pattern: the bool says whether a match was found, and
        /// the out value is meaningful only when it is true. This one looks up by the exchange's
        /// own currency code instead of the SW code.
        /// </summary>
        bool TryGetSWCurrency(string currencySW, out SWCurrencyDTO swCurrency);
        bool TryGetSWCurrencyFromExchangeCurrency(string exchangeCurrency, out SWCurrencyDTO swCurrency);
        void SubscribeToSWCurrenciesDeltas(SWSubscribeType subscribeType, Func<SWCurrencyNotification, Task> swInstruments);
        List<SWInstrumentDTO> GetSWInstruments();
        bool TryGetSWInstrument(string symbolSW, out SWInstrumentDTO? swInstrument);
        void SubscribeToSWInstrumentDeltas(SWSubscribeType subscribeType, Func<SWInstrumentsNotification, Task> swInstruments);
        bool TryGetCurrencyConverterPrice(string symbolSW, out CurrencyConverterPriceDTO? ccPrice);
        Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping();
        /// <summary>
        /// Async counterpart of TryGetCurrencyConverterPrice that signals absence with null instead
        /// of false.
        /// </summary>
        Task<CurrencyConverterPriceDTO?> GetCurrencyConverterPrice(string symbolsSW);

        // prices
        Task<List<SWHistoricalFundingRateDTO>> GetHistoricalFundingRates(string symbolSW, DateTime startDateTimeUTC, DateTime endDateTimeUTC);
        List<Interval> GetSupportedCandleIntervals(ISWInstrument instrument);
        Task<List<MarketCandleDTO>> GetMarketCandleHistory(string symbolSW, Interval interval, DateTime startDateTimeUtc, DateTime endDateTimeUtc);
        bool TryGetSWPrice(string symbolSW, out SWPriceDTO swPrice);
        /// <summary>
        /// timeIntervalMilliseconds defaults to 0 here and in the price and trade metadata
        /// subscriptions; the trades subscription has no such argument.
        /// </summary>
        Task SubscribeToSWBBO(SWSubscribeType subscribeType, string symbolSW, Func<BBODTO, Task> callBack, int timeIntervalMilliseconds = 0);
        Task SubscribeToSWFullOrderBook(SWSubscribeType subscribeType, string symbolSW, SWOrderBookSubscription swOrderBookSubscription);
        Task SubscribeToSWMarketCandles(SWSubscribeType subscribeType, SWCandleSubscription swCandleSubscription, Func<MarketCandleDTO, Task> callBack);
        Task SubscribeToSWFullOrderBookDeltas(SWSubscribeType subscribeType, string symbolSW, SWOrderBookDeltasSubscription swOrderBookSubscription);
        Task SubscribeToSWPrices(SWSubscribeType subscribeType, string symbolSW, Func<SWPriceDTO, Task> callBack, int timeIntervalMilliseconds = 0);
        Task SubscribeToSWTradeMetadata(SWSubscribeType subscribeType, string symbolSW, Func<SWTradeMetadatumDTO, Task> callBack, int timeIntervalMilliseconds = 0);
        Task SubscribeToSWTrades(SWSubscribeType subscribeType, string symbolSW, Func<SWTradeDTO, Task> callBack);

        // engine
        BobInfoDTO GetBobInfo();
        /// <summary>
        /// Unlike the market subscriptions, these three return Task&lt;bool&gt; and take an
        /// SWOriginScope, such as LocalOnly or UpstreamOnly.
        /// </summary>
        Task<bool> SubscribeToBobInfo(SWSubscribeType subscribeType, Func<BobInfoDTO, Task> callback, SWOriginScope originScope);
        Task<bool> SubscribeToRestRequestFeedback(SWSubscribeType subscribeType, Func<RestRequestFeedbackDTO, Task> callback, SWOriginScope originScope);
        Task<bool> SubscribeToRateLimitUpdates(SWSubscribeType subscribeType, Func<RateLimitSnapshotDTO, Task> callback, SWOriginScope originScope);
        List<SWSubscription> GetSWSubscriptions();
        List<SWSubscription> GetSWSubscriptions(object invocationTargetClass);
    }
}
