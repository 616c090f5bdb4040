using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    /// <summary>
    /// What the program asks of the operating system: the PC clock against the time oracle, and
    /// this machine's public IP.
    /// </summary>
    public interface ISystemService
    {
        bool CanAdjustPCTime { get; }
        Task<bool> TrySyncPCTime();
        Task<bool> TryOpenTimeAndDateSettings();
        Task<string> GetDirectionsToSyncTime();
        void SubscribeToPCTimeSyncStatusChanged(SWSubscribeType subscribeType, Func<StatusChangedDTO<NannyStatus>, Task> callback);
        Task<(bool isInSync, long millisecondsOutOfSync)> IsPCTimeInSync();
        Task<IpInfo> GetCurrentIP();
    }
}
