/*
 * Base for private exchange clients. It keeps Bob, the subway and the funnel for derived classes
 * and exposes Bob's market data provider. Init, API key validation and historical trades are left
 * to subclasses.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges
{
	public abstract class PrivateExchangeBase : NativeWebBase, IEnginePrivateExchange
	{
		public IEngineBob Bob { get; private set; }
		protected readonly IEngineSubWay _subWay;
		protected readonly ISWFunnel _sWFunnel;
		/// <summary>
		/// Read through Bob on each access, and null when Bob is null.
		/// </summary>
		public IEngineMarketDataProviderBase MarketDataProviderBase => Bob?.MarketDataProvider;
		public PrivateExchangeBase(IEngineBob bob, IEngineHttpRequestorBase requestor, Engine.ServicePackages.IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel) : base(requestor, exchangeServicePackage)
		{
			Bob = bob;
			_subWay = subWay;
			_sWFunnel = sWFunnel;
		}
		public abstract Task Init();
		public abstract Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter);

		public override void Dispose()
		{
			_disposed = true;
			// Runs after the flag is set and before base.Dispose disposes the requestor, so the
			// requestor's SyncContext and Key can still be used here.
			Requestor.SyncContext.PrivateExchangeUnloaded(Requestor.Key.UniqueId);
			base.Dispose();
		}

		public abstract Task<Dictionary<string,List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams);
		
	}
}
