using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
	/// <summary>
	/// The program's hub of exchanges: the market-data connection (Bob) per exchange and site, and
	/// one loaded exchange per API key.
	/// </summary>
	public interface ISubWay
	{
		/// <summary>
		/// The Bob for an exchange and site; with initAndCache it is created, initialised and kept
		/// when missing.
		/// </summary>
		Task<IBob> GetBob(ExchangeName exchangeName, ExchangeSite site, bool initAndCache = true);

		List<BobDTO> GetBobDTOs();

		IReadOnlyList<TradingServerConnection> GetConnectedTradingServers();

		List<ISWExchange> GetLoadedSWExchanges();

		Task<List<SWExchangeDTO>> GetSWExchangeDTOs();

		bool TryGetSWExchange(string apiKeyUniqueId, out ISWExchange swExchange);

		Task LoadKey(ApiKeyDTO keyDTO);

		Task LoadKeys(List<ApiKeyDTO> apiKeyDTOs);

		Task UnloadKey(ApiKeyDTO key);

		Task UnloadAllKeys();

		/// <summary>
		/// Unloads and loads again every Bob and key; afterSleep tells it the computer woke up.
		/// </summary>
		Task ReloadAll(bool afterSleep);

		void SubscribeToReloadAllProgress(SWSubscribeType subscribeType, Func<ReloadAllDTO, Task> callback);

		void SubscribeToSWExchangeLoadProgress(SWSubscribeType subscribeType, Func<SWExchangeLoadProgressDTO, Task> callback);
	}
}
