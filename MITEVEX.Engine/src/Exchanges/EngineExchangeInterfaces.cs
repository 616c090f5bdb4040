using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// What every connector has: its requestor, the exchange and site that requestor's key names,
    /// and the REST feedback, requestor health and socket stability it reports.
    /// </summary>
    public interface IEngineNativeWebBase : IDisposable
    {
        IEngineHttpRequestorBase Requestor { get; }
        ExchangeName ExchangeName { get; }
        ExchangeSite ExchangeSite { get; }
        event EventHandler<RestRequestFeedbackDTO> OnRestRequestFeedback;
        event EventHandler<RequestorHealthDTO> OnRequestorHealthUpdate;
        event EventHandler<BosSocketStabilityEventArgs> BosSocketStabilityReport;
    }

    /// <summary>
    /// An exchange's public data source as its bob drives it: Init loads currencies and instruments
    /// and raises the two events whenever they change.
    /// </summary>
    public interface IEngineMarketDataProviderBase : IEngineNativeWebBase
    {
        Task Init();
        event EventHandler ExchangeCurrenciesUpdated;
        event EventHandler ExchangeInstrumentsUpdated;
    }

    /// <summary>
    /// An exchange's account connector as its SWExchange drives it.
    /// </summary>
    public interface IEnginePrivateExchange : IEngineNativeWebBase
    {
        IEngineBob Bob { get; }
        IEngineMarketDataProviderBase MarketDataProviderBase { get; }
        Task Init();
        Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter);
        Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams);
    }

    /// <summary>
    /// A bob as the engine's own parts use it: the public IBob plus the engine-side instrument
    /// objects, the market data provider and the display mappings.
    /// </summary>
    public interface IEngineBob : IBob
    {
        IEngineMarketDataProviderBase MarketDataProvider { get; }
        bool HasSWInstruments { get; }
        Dictionary<string, int> MultiplierPrefixesForDisplay { get; }
        Dictionary<string, string> BaseToDisplayBaseCurrencyMapping { get; }
        List<SWInstrument> GetSWInstrumentsInternal();
        bool TryGetSWInstrumentInternal(string symbolSW, out SWInstrument swInstrument);
        bool GetSWInstrumentFromUniqueExchangeSymbolInternal(UniqueExchangeSymbol ues, out SWInstrument swInstrument);
        Task ForceBBOUpdateViaRest(SWInstrument swInstrument);
        Task SubscribeToCurrencyConverterPrice(SWSubscribeType subscribeType, string symbolSW, Func<CurrencyConverterPrice, Task> callBack);
    }

    /// <summary>
    /// The SubWay as the exchange parts it builds hold it.
    /// </summary>
    public interface IEngineSubWay : ISubWay
    {
    }
}
