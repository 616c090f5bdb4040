/*
 * Declares the contract for one rate-limit bucket: it takes observed limit, used and available
 * counts and lets callers wait for capacity. Payload pairs a required weight with a task.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Settings;
using System;
using System.Threading.Tasks;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Engine.Exchanges
{
    public interface IRateLimitModel : IDisposable
    {
        /// <summary>
        /// Default interface member built from scope, scope id, requestor id and topic;
        /// ApiKeyUniqueId and ExchangeName are not part of it. It can only be reached through the
        /// interface type.
        /// </summary>
        public string RateLimitModelUniqueId => RateLimitHelper.GetRateLimitModelUniqueId(Scope, ScopeId, RequestorId, Topic);
        RateLimitScope Scope { get; }
        string ScopeId { get; }
        string ApiKeyUniqueId { get; }
        string RequestorId { get; }
        string Topic { get; }
        ExchangeName ExchangeName { get; }
        RateLimitSnapshotDTO GetDirtySnapshot();
        Task<RateLimitSnapshotDTO> GetSnapshot();
        Task Update(RateLimitAvailable available);
        Task Update(RateLimitUsed used);
        Task Update(RateLimitLimit limit);
        Task Enqueue(int requiredWeight);
    }

    public class Payload
    {
        public int RequiredWeight { get; set; } = 0;
        /// <summary>
        /// Created unstarted, so awaiting it completes only after something starts the task.
        /// </summary>
        public Task Task { get; set; } = new Task(() => { });
    }
}
