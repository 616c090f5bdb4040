using System.Collections.Concurrent;
using System.Text;
using ConcurrentCollections;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.Network.Authentication;
using MITEVEX.Engine.Services;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Socket;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Keeps the JSON replies that could not be read, per API key, so they can be inspected later.
    /// At most MaxErrorsPerKey are kept per key; the oldest go first.
    /// </summary>
    public class JsonErrors : IJsonErrors
    {
        public const int MaxErrorsPerKey = 100;
        private readonly SWConcDictionary<string, ConcurrentQueue<JsonError>> _errors = new();

        public void AddError(string apiKeyUniqueId, string json, Exception ex, QueryParameters qp)
        {
            var errors = _errors.GetOrAdd(apiKeyUniqueId ?? string.Empty, _ => new());
            errors.Enqueue(new JsonError(new QueryParametersLite { EndPoint = qp?.EndPoint ?? string.Empty }, json, ex));
            while (errors.Count > MaxErrorsPerKey)
            {
                errors.TryDequeue(out _);
            }
        }

        public List<JsonError> GetJsonErrors(string apiKeyUniqueId)
        {
            return _errors.TryGetValue(apiKeyUniqueId, out var errors) ? errors.ToList() : new List<JsonError>();
        }
    }

    /// <summary>
    /// Replaces exchange error texts with friendlier ones from the web service. The overrides are
    /// fetched once, on the first lookup; until they arrive no text is replaced.
    /// </summary>
    public class ExchangeErrorHelper
    {
        private readonly SW_WebService _webService;
        private readonly ILogger _logger;
        private List<ExchangeErrorOverride> _overrides = new();
        private int _loadStarted;

        public ExchangeErrorHelper(SW_WebService webService, ILogger logger)
        {
            _webService = webService;
            _logger = logger;
        }

        public bool TryGetExchangeErrorOverrideContainingMessage(ExchangeName exchangeName, string message, out ExchangeErrorOverride exchangeErrorOverride)
        {
            if (Interlocked.Exchange(ref _loadStarted, 1) == 0)
            {
                _ = LoadOverrides();
            }
            exchangeErrorOverride = _overrides.FirstOrDefault(o => o.ExchangeName == exchangeName && !string.IsNullOrEmpty(o.ExchangeErrorMessage) && message?.Contains(o.ExchangeErrorMessage) == true)!;
            return exchangeErrorOverride != null;
        }

        private async Task LoadOverrides()
        {
            try
            {
                _overrides = await _webService.GetExchangeErrorOverrides() ?? new List<ExchangeErrorOverride>();
            }
            catch (Exception ex)
            {
                await _logger.Error(ex, nameof(ExchangeErrorHelper));
            }
        }
    }

    /// <summary>
    /// Lines up requests that must leave together: each request of a group waits on the group's
    /// handles until all are ready, then records when it was let go.
    /// </summary>
    public class SyncSendCoordinator
    {
        private readonly SWConcDictionary<Guid, SWSyncSendInfo> _groups = new();

        /// <summary>
        /// Starts a group of count requests; their SyncHelpers carry the group's Guid and their
        /// index within it.
        /// </summary>
        public List<SyncHelper> CreateGroup(int count)
        {
            var guid = Guid.NewGuid();
            var helpers = Enumerable.Range(0, count).Select(i => new SyncHelper { Guid = guid, Id = i }).ToList();
            _groups[guid] = new SWSyncSendInfo(helpers.Select(h => (WaitHandle)h.ManualResetEvent).ToArray());
            return helpers;
        }

        public bool TryGetSWSyncSendInfo(Guid guid, out SWSyncSendInfo swSyncSendInfo) => _groups.TryGetValue(guid, out swSyncSendInfo!);

        public bool RemoveGroup(Guid guid) => _groups.TryRemove(guid, out _);
    }

    /// <summary>
    /// Keeps every socket that exists and tells subscribers when one is made or disposed.
    /// </summary>
    public class BosSocketTracker : IBosSocketTracker
    {
        private readonly SWConcDictionary<Guid, IBosSocket> _sockets = new();
        private readonly ConcurrentHashSet<Func<BosSocketConstructedOrDestructed, Task>> _subscribers = new();

        public void BosSocketConstructed(Guid id, IBosSocket bosSocket)
        {
            _sockets[id] = bosSocket;
            Notify(id, true);
        }

        public void BosSocketDestructed(Guid id)
        {
            if (_sockets.TryRemove(id, out _))
            {
                Notify(id, false);
            }
        }

        public Dictionary<Guid, IBosSocket> GetConstructedBosSockets() => _sockets.ToDictionary(x => x.Key, x => x.Value);

        public void SubscribeToBosSocketConstructedOrDestructed(SWSubscribeType subscribeType, Func<BosSocketConstructedOrDestructed, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _subscribers.Add(callback);
            }
            else
            {
                _subscribers.TryRemove(callback);
            }
        }

        /// <summary>
        /// One line per socket of the exchange, or of every exchange when exchangeName is None, with
        /// its subscriptions.
        /// </summary>
        public void AppendBosSocketSubscriptionInfo(StringBuilder sb, ExchangeName exchangeName = ExchangeName.None)
        {
            foreach (var socket in _sockets.Values.Where(s => exchangeName == ExchangeName.None || s.Exchange == exchangeName))
            {
                var status = socket.GetStatusDTO();
                sb.AppendLine($"{socket.Exchange} {socket.Site} {socket.Name} ({socket.AccountName}): connected {status.IsConnected}, authenticated {status.IsAuthenticated}, messages in last minute {status.MessagesInLastMinute}");
                foreach (var subscription in socket.GetBosSocketSubscriptions())
                {
                    sb.AppendLine($"    {subscription.SubscriptionId}: active {subscription.IsActive}, messages {subscription.MessageCount}, last {subscription.LastMessageReceivedUTC:O}");
                }
            }
        }

        private void Notify(Guid id, bool constructed)
        {
            var change = new BosSocketConstructedOrDestructed { BosSocketId = id, Constructed = constructed };
            foreach (var subscriber in _subscribers)
            {
                _ = subscriber(change);
            }
        }
    }
}

namespace MITEVEX.Models.EngineModels
{
    /// <summary>
    /// A group of requests that are sent together: their wait handles, and for each, by its index,
    /// when it was released.
    /// </summary>
    public class SWSyncSendInfo
    {
        public SWSyncSendInfo(WaitHandle[] waitHandles)
        {
            WaitHandles = waitHandles;
            DateTimeUTCs = new DateTime[waitHandles.Length];
        }

        public WaitHandle[] WaitHandles { get; }
        public DateTime[] DateTimeUTCs { get; }
    }
}
