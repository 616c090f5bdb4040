/*
 * Registers async callbacks for three rate-limit conditions: running low delivers one snapshot,
 * exceeded delivers a list of snapshots, and an IP ban delivers an IPBannedDTO.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
    public interface IRateLimitMonitor
    {
        void SubscribeToOnRateLimitsRunningLow(SWSubscribeType subscribeType, Func<RateLimitSnapshotDTO, Task> callback);

        void SubscribeToOnRateLimitsExceeded(SWSubscribeType subscribeType, Func<List<RateLimitSnapshotDTO>, Task> callback);

        void SubscribeToOnIPBanned(SWSubscribeType subscribeType, Func<IPBannedDTO, Task> callback);
    }
}
