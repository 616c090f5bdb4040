using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// This function exists so we can have a common code spot for sending clients the names for the rate limit models, to be called and queried on the REST/Hub endpoints
    /// </summary>
    public static class RateLimitHelper
    {
        public static string GetRateLimitModelUniqueId(RateLimitScope scope, string scopeId, string requestorId, string topic)
        {
            // Example: PublicApiKey, "k1", "r1", "orders" gives "PublicApiKey|k1|r1|orders". A
            // null part becomes an empty segment.
            return $"{scope.ToString()}|{scopeId}|{requestorId}|{topic}";
        }

        // Produce a new snapshot with the same values but reported for a different API key.
        public static RateLimitSnapshotDTO ReportedForApiKey(RateLimitSnapshotDTO snapshot, string apiKeyUniqueId)
        {
            // When the key already matches, the same instance is returned, not a copy.
            if (snapshot.ApiKeyUniqueId == apiKeyUniqueId)
            {
                return snapshot;
            }

            // Only ApiKeyUniqueId changes; every other field is copied across.
            return new RateLimitSnapshotDTO(snapshot.NodeIds, snapshot.RateLimitModelUniqueId, snapshot.Scope, snapshot.ScopeId, apiKeyUniqueId, snapshot.BobId, snapshot.RequestorId, snapshot.Topic, snapshot.ExchangeName, snapshot.TimeStampUTC, snapshot.Limit, snapshot.Used, snapshot.Available, snapshot.NumberOfMessagesInQueue);
        }
    }
}
