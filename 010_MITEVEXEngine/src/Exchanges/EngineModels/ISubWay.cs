using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// The SubWay as the rest of the program sees it: it builds and caches each exchange's bob and
    /// each API key's SWExchange, loads and unloads accounts and reports their progress.
    /// </summary>
    public interface ISubWay
    {
        Task<IBob> GetBob(ExchangeName exchangeName, ExchangeSite site, bool initAndCache = true);
        List<BobDTO> GetBobDTOs();
        void UnloadBob(ExchangeName exchangeName, ExchangeSite site);
        bool SubscribeToBobConstructed(Func<IBob, Task> callback);

        Task<List<SWExchangeDTO>> GetSWExchangeDTOs();
        bool TryGetSWExchange(string apiKeyUniqueId, out ISWExchange swExchange);
        List<ISWExchange> GetLoadedSWExchanges();
        bool IsLoaded(string apiKeyUniqueId);
        IReadOnlyList<TradingServerConnection> GetConnectedTradingServers();
        bool SubscribeToSWExchangeConstructed(Func<ISWExchange, Task> callback);
        void SubscribeToSWExchangeLoadProgress(SWSubscribeType subscribeType, Func<SWExchangeLoadProgressDTO, Task> callback);
        void SubscribeToReloadAllProgress(SWSubscribeType subscribeType, Func<ReloadAllDTO, Task> callback);

        Task LoadKey(ApiKeyDTO keyDTO);
        Task LoadKeys(List<ApiKeyDTO> apiKeyDTOs);
        Task LoadLastLoadedAccounts();
        Task UnloadKey(ApiKeyDTO key);
        Task UnloadKeys(List<ApiKeyDTO> keysToRemove);
        Task UnloadAllKeys();
        Task ReloadAll(bool afterSleep);
    }
}
