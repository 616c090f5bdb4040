/*
 * Gives Zerion a Bob and a market data provider with nothing to load. The Bob's Init only
 * initialises the market data provider, whose own Init only readies the requestor. Instrument
 * updates, forced BBO refreshes and converter prices all complete at once with no data.
 */
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges.Zerion;

/// <summary>
/// Zerion lists no market: a wallet's holdings are its only data, read by its private exchange.
/// </summary>
public class ZerionBob : Bob
{
	public ZerionBob(int id, IEngineMarketDataProviderBase marketDataProvider, IEngineExchangeServicePackage exchangeServicePackage) : base(id, marketDataProvider, exchangeServicePackage)
	{
	}

	public override async Task Init()
	{
		await Logger.Debug("Initializing Bob for " + ExchangeName + " " + ExchangeSite);
		// Only market data init runs between the two log lines; no instruments are loaded.
		await MarketDataProvider.Init();
		await Logger.Debug("Initialized Bob for " + ExchangeName + " " + ExchangeSite);
	}

	/// <summary>
	/// Nothing to update, since no market is listed.
	/// </summary>
	protected override Task UpdateSWInstruments() => Task.CompletedTask;

	protected override Task ForceBBOUpdateViaRest_Internal(SWInstrument swInstrument) => Task.CompletedTask;

	/// <summary>
	/// An empty list, as there are no prices to map.
	/// </summary>
	public override Task<List<CurrencyConverterPriceDTO>> TryGetAllCurrencyConverterPricesForVolumeMapping() => Task.FromResult(new List<CurrencyConverterPriceDTO>());
}

/// <summary>
/// Zerion has no market data to load.
/// </summary>
public class ZerionMarketDataProvider : MarketDataProviderBase
{
	public ZerionMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, MITEVEX.Models.Interfaces.ISWFunnel sWFunnel)
		: base(requestor, exchangeServicePackage, subWay, sWFunnel)
	{
	}

	/// <summary>
	/// Readies the requestor only; no pairs or streams are loaded.
	/// </summary>
	public override Task Init() => Requestor.Init();
}
