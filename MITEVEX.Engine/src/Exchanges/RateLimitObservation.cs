/*
 * Carries one rate-limit reading, tagged with the API key, requestor and topic it belongs to. Each
 * of the three subclasses holds one count and matches one of the three Update overloads of
 * IRateLimitModel.
 */
using MITEVEX.Engine.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Abstract with a protected constructor, so only the subclasses below are created, and every
    /// value is set once in the constructor.
    /// </summary>
    public abstract class RateLimitObservation
    {
        public string ApiKeyUniqueId { get; private set; }
        public string RequestorId { get; private set; }
        public string Topic { get; private set; }
        protected RateLimitObservation(string apiKeyUniqueId, string requestorId, string topic)
        {
            ApiKeyUniqueId = apiKeyUniqueId;
            RequestorId = requestorId;
            Topic = topic;
        }
    }
    public class RateLimitAvailable : RateLimitObservation
    {
        public int Available { get; private set; }
        public RateLimitAvailable(string apiKeyUniqueId, string requestorId, string topic, int available) : base(apiKeyUniqueId, requestorId, topic)
        {
            Available = available;
        }
    }
    public class RateLimitUsed : RateLimitObservation
    {
        public int Used { get; private set; }
        public RateLimitUsed(string apiKeyUniqueId, string requestorId, string topic, int used) : base(apiKeyUniqueId, requestorId, topic)
        {
            Used = used;
        }
    }
    public class RateLimitLimit : RateLimitObservation
    {
        public int Limit { get; private set; }
        public RateLimitLimit(string apiKeyUniqueId, string requestorId, string topic, int limit) : base(apiKeyUniqueId, requestorId, topic)
        {
            Limit = limit;
        }
    }
}
