/*
 * Tracks an exchange's rate limits as limit models keyed by scope, scope id, requestor and topic,
 * and charges each outgoing request to the most specific model that exists for it. Callers
 * register API keys, exchange user ids and private topics. Each new key or topic fills in any
 * missing API key models for every key and topic pair, so keys and topics can be registered in
 * either order. Request charging, exchanged-limit updates, exceeded signals and snapshot lookups
 * all resolve models the same way: User, then ApiKey, then Bob. Changes go to OnRateLimitChanged
 * subscribers, and warnings go to the rate limit monitor at most once per ten seconds for each
 * kind.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges
{
    /// <summary>
    /// Subclasses supply the mapping from a request's query parameters to rate limit topics and
    /// weights, and may set SharedRateLimitTopic. All model bookkeeping lives here.
    /// </summary>
    public abstract class SyncContext : IEngineSyncContext, IDisposable
    {
        /// <summary>
        /// May be null. Every use goes through a null-conditional call, so a context without a
        /// monitor only raises OnRateLimitChanged.
        /// </summary>
        private readonly RateLimitMonitor _rateLimitMonitor;

        /// <summary>
        /// Every live model of every scope, keyed by the unique id from
        /// RateLimitHelper.GetRateLimitModelUniqueId. Creation, resolution, snapshots, unloading
        /// and Dispose all work on this one map.
        /// </summary>
        protected SWConcDictionary<string, IRateLimitModel> _rateLimitModels = new();
        /// <summary>
        /// Private topic definitions, keyed by their UniqueId. They are templates: the per-key
        /// models built from them are stored in _rateLimitModels.
        /// </summary>
        private SWConcDictionary<string, BasicPrivateTopic> _privateBasicTopics = [];
        private SWConcDictionary<string, TokenBucketPrivateTopic> _privateTokenBucketTopics = [];
        protected SWConcDictionary<string, EndOfPeriodTokenBucketPrivateTopic> _privateEndOfPeriodTokenBucketTopics = [];
        /// <summary>
        /// Keys that receive ApiKey-scoped models for every registered private topic. A key is
        /// removed only by PrivateExchangeUnloaded.
        /// </summary>
        private ConcurrentHashSet<string> _privateApiKeyUniqueIds = [];

        /// <summary>
        /// Once set, Dispose has run, and the notification methods return early.
        /// </summary>
        bool _disposed;

        /// <summary>
        /// The three timestamps below start at DateTime.MinValue, so the first warning of each kind
        /// always passes its ten second throttle. Each kind keeps its own timestamp, so one kind
        /// never suppresses another.
        /// </summary>
        DateTime _lastWarningTimeRatesLow;
        DateTime _lastWarningTimeRatesExceeded;
        DateTime _lastNotificationIPBanned;

        /// <summary>
        /// Bob-scoped models keep the scope id they were created with, while lookups compute
        /// BobScopeId from the current value. A model created before BobId changes is therefore no
        /// longer found by resolution or by IsRateLimitForApiKey.
        /// </summary>
        public int BobId { get; set; }

        private string BobScopeId => BobId.ToString(); // rate-limit scope id for Bob scope models

        /// <summary>
        /// A topic equal to this value is expected to arrive from GetRateLimitTopicsAndWeights
        /// already flagged Shared. WaitIfNecessaryAndConsumeRateLimitsInternal repairs and logs the
        /// case where it does not.
        /// </summary>
        public string SharedRateLimitTopic { get; protected set; }

        /// <summary>
        /// Only the models built from private topics in EnsureThatAllKeysHaveAllRateLimitTopics use
        /// this value. The Create*RateLimitModel methods take their own percentage.
        /// </summary>
        public decimal DefaultPercentageQueueLengthToNotify { get; set; } = 0.8m;

        public bool ShouldConsumeRateLimitsAndWait { get; set; } = false;

        protected ILogger Logger { get; }
        public ExchangeName ExchangeName { get; protected set; }

        public SyncContext(ExchangeName exchangeName, ILogger logger, RateLimitMonitor rateLimitMonitor)
        {
            ExchangeName = exchangeName;
            Logger = logger;
            _rateLimitMonitor = rateLimitMonitor;
        }

        /// <summary>
        /// Raised with one snapshot per changed or newly created model. It is skipped when there
        /// are no subscribers or after Dispose.
        /// </summary>
        public event EventHandler<RateLimitSnapshotDTO> OnRateLimitChanged;

        /// <summary>
        /// The key's UniqueId is read straight away, so apiKey cannot be null. Subclasses can
        /// override this to charge differently.
        /// </summary>
        public virtual async Task WaitIfNecessaryAndConsumeRateLimits(ApiKey apiKey, string httpRequestorId, QueryParameters qp)
        {
            await WaitIfNecessaryAndConsumeRateLimitsInternal(apiKey.UniqueId, httpRequestorId, qp);
        }

        // Charges every rate limit topic the request hits to the limit model resolved for its caller — see
        // TryResolveRateLimitModel for resolution.
        protected async Task WaitIfNecessaryAndConsumeRateLimitsInternal(string apiKeyUniqueId, string httpRequestorId, QueryParameters qp)
        {
            // Entries are charged one after another, in the order the subclass returns them. Each
            // model's Enqueue is awaited before the next topic is looked at.
            foreach (RateLimitTopicAndWeight taw in await GetRateLimitTopicsAndWeights(qp))
            {
                if (taw.Topic == SharedRateLimitTopic && !taw.Shared)
                {
                    // Setting the flag on the returned object also stops the second warning below
                    // for this topic when it resolves to the Bob model.
                    taw.Shared = true;

                    await Logger.LogWarningMessageOnce(
                        @"There is a shared rate limit topic that was sent to the SyncContext but not set up correctly. Please log a feature request for a developer to fix this. Topic: " + taw.Topic + ". Exchange: " + ExchangeName.ToString()
                    );
                }

                // A topic with no model at any of the three scopes is skipped silently, and
                // nothing is charged for it.
                if (TryResolveRateLimitModel(apiKeyUniqueId, httpRequestorId, taw.Topic, out IRateLimitModel model))
                {
                    if (!taw.Shared && model.Scope == RateLimitScope.Bob) // Only happens if something weird went on with setting up the rate limits
                    {
                        await Logger.LogWarningMessageOnce(
                            @"A rate limit topic that the request marked as not shared was charged to the shared limit, as there is no narrower model for its key. Please log a feature request for a developer to fix this. Topic: " + taw.Topic + ". Exchange: " + ExchangeName.ToString()
                        );
                    }

                    // The weight is charged only to the single resolved model. For example, if a
                    // User model exists for the key's user, the key's ApiKey model and the Bob
                    // model for the same requestor and topic are not charged.
                    await model.Enqueue(taw.Weight);
                }
            }
        }

        /// <summary>
        /// Resolves the limit model a request is charged against, most specific first: the exchange
        /// user registered for the API key, then the API key itself, then the Bob model.
        /// </summary>
        protected bool TryResolveRateLimitModel(string apiKeyUniqueId, string requestorId, string topic, [MaybeNullWhen(false)] out IRateLimitModel model)
        {
            // An empty or null key skips both the User and the ApiKey steps and goes straight to
            // the Bob model.
            if (!string.IsNullOrEmpty(apiKeyUniqueId))
            {
                // The User step needs both a registered user for the key and a User model for this
                // requestor and topic. If either is missing, resolution falls through to the
                // ApiKey model.
                if (_rateLimitUserIds.TryGetValue(apiKeyUniqueId, out string userId)
                    && _rateLimitModels.TryGetValue(RateLimitHelper.GetRateLimitModelUniqueId(RateLimitScope.User, userId, requestorId, topic), out model))
                {
                    return true;
                }

                if (_rateLimitModels.TryGetValue(RateLimitHelper.GetRateLimitModelUniqueId(RateLimitScope.ApiKey, apiKeyUniqueId, requestorId, topic), out model))
                {
                    return true;
                }
            }
            // The Bob lookup is the last fallback. It is tried even when the key is known, so a
            // request is charged to the shared model when no narrower model exists.
            return _rateLimitModels.TryGetValue(
                RateLimitHelper.GetRateLimitModelUniqueId(RateLimitScope.Bob, BobScopeId, requestorId, topic), out model);
        }

        // apiKeyUniqueId -> exchange user id, registered through RegisterRateLimitUserId.
        private readonly SWConcDictionary<string, string> _rateLimitUserIds = new();

        /// <summary>
        /// Null or empty arguments are ignored. A later call for the same key replaces its user. No
        /// models are created here, but resolution uses the new mapping straight away.
        /// </summary>
        public void RegisterRateLimitUserId(string apiKeyUniqueId, string userId)
        {
            if (string.IsNullOrEmpty(apiKeyUniqueId) || string.IsNullOrEmpty(userId))
            {
                return;
            }

            _rateLimitUserIds[apiKeyUniqueId] = userId;
        }

        // Maps a scope to the id we charge: Bob -> BobScopeId; ApiKey -> the api key; User ->
        // the registered user (null when none is known for the api key).
        private string GetRateLimitScopeId(RateLimitScope scope, string apiKeyUniqueId)
        {
            switch (scope)
            {
                case RateLimitScope.Bob:
                    return BobScopeId;
                case RateLimitScope.ApiKey:
                    return !string.IsNullOrEmpty(apiKeyUniqueId) ? apiKeyUniqueId : null;
                case RateLimitScope.User:
                    return !string.IsNullOrEmpty(apiKeyUniqueId) && _rateLimitUserIds.TryGetValue(apiKeyUniqueId, out string userId) ? userId : null;
                default:
                    // The scope is normalised by TryGetScopeIdForNewModel before it reaches this
                    // method, so that path never throws here.
                    throw new ArgumentOutOfRangeException(nameof(scope), scope, null);
            }
        }

        // True when a scope belongs to the given API key: the Bob scope id always, an api key scope only
        // if it equals the key, a user scope only if that key maps to the user.
        public bool IsRateLimitForApiKey(RateLimitScope scope, string scopeId, string apiKeyUniqueId)
        {
            switch (scope)
            {
                case RateLimitScope.Bob:
                    return scopeId == BobScopeId;
                case RateLimitScope.ApiKey:
                    return !string.IsNullOrEmpty(apiKeyUniqueId) && scopeId == apiKeyUniqueId;
                case RateLimitScope.User:
                    return !string.IsNullOrEmpty(apiKeyUniqueId) && _rateLimitUserIds.TryGetValue(apiKeyUniqueId, out string userId) && scopeId == userId;
                default:
                    // Scopes other than the three resolvable ones never belong to a key.
                    return false;
            }
        }

        // Snapshot overload: uses the snapshot's scope and scope id and delegates to the (scope, scopeId, key) predicate.
        public bool IsRateLimitForApiKey(RateLimitSnapshotDTO snapshot, string apiKeyUniqueId)
        {
            return snapshot != null && IsRateLimitForApiKey(snapshot.Scope, snapshot.ScopeId, apiKeyUniqueId);
        }

        /// <summary>
        /// Of the three Create methods, only this one raises OnRateLimitChanged for the new model.
        /// The token bucket and end-of-period models are only added to the map.
        /// </summary>
        public async Task CreateBasicRateLimitModel(RateLimitScope scope, string apiKeyUniqueId, string requestorId, string topic, int limit, decimal percQueueLengthToNotify)
        {
            if (!TryGetScopeIdForNewModel(ref scope, apiKeyUniqueId, requestorId, topic, out string scopeId, out string uniqueId))
            {
                return;
            }

            var model = new BasicRateLimitModel(this, scope, scopeId, requestorId, topic, ExchangeName, limit, percQueueLengthToNotify, Logger);
            // False means a model with this unique id already existed, and the new model has been
            // disposed, so there is nothing to report.
            if (!TryAddRateLimitModel(uniqueId, model))
            {
                return;
            }

            ModelRateLimitChanged(true, await model.GetSnapshot());
        }

        public void CreateTokenBucketRateLimitModel(RateLimitScope scope, string apiKeyUniqueId, string requestorId, string topic, int rate, int burst, int timeIntervalInMilliseconds, decimal percQueueLengthToNotify)
        {
            if (!TryGetScopeIdForNewModel(ref scope, apiKeyUniqueId, requestorId, topic, out string scopeId, out string uniqueId))
            {
                return;
            }

            // The interval is checked only after the scope id has been resolved, so a model that
            // would be rejected for having no scope id only logs the debug message.
            if (timeIntervalInMilliseconds < 1)
            {
                Logger?.LogErrorMessageOnce($"Cannot create rate limit model with interval < 1 ms. RequestorId: {requestorId}, Topic: {topic}. This is due to exchanges reporting inconsistent rate limit limits and can cause issues in the app. Please report this to the development team immediately.", "CreateTokenBucketRateLimitModel");
                return;
            }

            // For example, a rate of 5 per 50 ms becomes 20 per 200 ms before the model is built.
            var (adjustedRate, adjustedTimeIntervalInMilliseconds) = GetAdjustedTokenBucketRateAndIntervalMilliseconds(rate, timeIntervalInMilliseconds);

            var model = new TokenBucketRateLimitModel(this, scope, scopeId, requestorId, topic, ExchangeName, adjustedRate, burst, adjustedTimeIntervalInMilliseconds, percQueueLengthToNotify, Logger);
            TryAddRateLimitModel(uniqueId, model);
        }

        // Resolves the scope id (and the model's unique id) for a model about to be created under
        // `scope`. Returns false if the scope id has no value (`uniqueId` isn't set then) or a model
        // with that unique id already exists.
        // The venues' own scope names are charged as the three scopes that requests are looked up
        // by: a per-user name as User, any other as the key's when one is given, else the Bob's.
        private bool TryGetScopeIdForNewModel(ref RateLimitScope scope, string apiKeyUniqueId, string requestorId,
            string topic, [MaybeNullWhen(false)] out string scopeId, [MaybeNullWhen(false)] out string uniqueId)
        {
            uniqueId = null;
            // Any venue-specific scope is mapped onto one of the three scopes that
            // TryResolveRateLimitModel searches, because a model under any other scope could never
            // be charged.
            if (scope is not (RateLimitScope.Bob or RateLimitScope.ApiKey or RateLimitScope.User))
            {
                // For example, sharedByUser for a key registered to user "u" becomes User with
                // scope id "u". Any other venue scope becomes ApiKey when a key is given, or Bob
                // when it is not.
                scope = scope == RateLimitScope.sharedByUser ? RateLimitScope.User : string.IsNullOrEmpty(apiKeyUniqueId) ? RateLimitScope.Bob : RateLimitScope.ApiKey;
            }

            scopeId = GetRateLimitScopeId(scope, apiKeyUniqueId);
            if (scopeId == null)
            {
                Logger?.LogDebugMessageOnce($"Did not create a {scope} rate limit model in {GetType().Name}, as the key has no {(scope == RateLimitScope.User ? "exchange user registered (see RegisterRateLimitUserId)" : "ApiKeyUniqueId")}. Requestor: {requestorId} Topic: {topic}");

                return false;
            }

            uniqueId = RateLimitHelper.GetRateLimitModelUniqueId(scope, scopeId, requestorId, topic);
            // This check only avoids building a model that is already there. Two threads can both
            // pass it, and TryAddRateLimitModel settles which one wins.
            return !_rateLimitModels.ContainsKey(uniqueId);
        }

        // Registers a freshly created model, disposing it instead if another thread won the race for the
        // same model unique id.
        private bool TryAddRateLimitModel(string uniqueId, IRateLimitModel model)
        {
            if (_rateLimitModels.TryAdd(uniqueId, model))
            {
                return true;
            }

            // The losing instance is never stored, so it is disposed here. The model already in
            // the map stays and keeps its state.
            model.Dispose(); // Lost the race for this model unique id
            return false;
        }

        /// <summary>Scales an interval of at most 200 ms, and its token count, by the smallest whole
        /// factor that makes the interval at least 200 ms. Longer or non-positive intervals are
        /// returned unchanged.</summary>
        private static (int AdjustedTokens, int AdjustedIntervalMs) GetAdjustedTokenBucketRateAndIntervalMilliseconds(
            int tokensPerInterval, int initialIntervalMilliseconds)
        {
            const int TARGET_MIN_REFILL_MILLISECONDS = 200;

            if (initialIntervalMilliseconds > TARGET_MIN_REFILL_MILLISECONDS || initialIntervalMilliseconds <= 0)
            {
                return (tokensPerInterval, initialIntervalMilliseconds);
            }

            // Worked example: a 70 ms interval gives Ceiling(200 / 70) = Ceiling(2.86) = 3, so the
            // interval becomes 210 ms and the token count triples. A 200 ms interval gives a
            // factor of 1 and stays unchanged.
            int factor = Convert.ToInt32(Math.Ceiling(
                (double)TARGET_MIN_REFILL_MILLISECONDS / initialIntervalMilliseconds));

            int adjustedIntervalMs = initialIntervalMilliseconds * factor;
            // Scaling the tokens by the same factor keeps the average rate the same: 4 tokens per
            // 50 ms and 16 tokens per 200 ms are both 80 tokens per second.
            int adjustedTokens = tokensPerInterval * factor;

            return (adjustedTokens, adjustedIntervalMs);
        }

        public void CreateEndOfPeriodTokenBucketRateLimitModel(RateLimitScope scope, string apiKeyUniqueId, string requestorId, string topic, int limit, TimeSpan timeSpan, decimal percQueueLengthToNotify)
        {
            if (!TryGetScopeIdForNewModel(ref scope, apiKeyUniqueId, requestorId, topic, out string scopeId, out string uniqueId))
            {
                return;
            }

            var model = new EndOfPeriodTokenBucketRateLimitModel(this, scope, scopeId, requestorId, topic, ExchangeName, limit, timeSpan, percQueueLengthToNotify, Logger);
            TryAddRateLimitModel(uniqueId, model);
        }

        /// <summary>
        /// Registers a private basic rate-limit topic, once per <see cref="BasicPrivateTopic.UniqueId"/>.
        /// On the first registration it creates the matching per-key models for every registered API key.
        /// </summary>
        public async Task RegisterPrivateBasicRateLimitTopic(BasicPrivateTopic ptPoco)
        {
            // A topic whose UniqueId is already registered is ignored, even if its limits differ.
            // The first definition is the one that stays.
            if (_privateBasicTopics.TryAdd(ptPoco.UniqueId, ptPoco))
            {
                await NotifyRateLimitModelsCreated(EnsureThatAllKeysHaveAllRateLimitTopics());
            }
        }

        /// <summary>
        /// Registers a private token bucket rate-limit topic, once per unique id, and creates the
        /// matching per-key models for every registered API key.
        /// </summary>
        public async Task RegisterPrivateTokenBucketRateLimitTopic(TokenBucketPrivateTopic ptPoco)
        {
            if (_privateTokenBucketTopics.TryAdd(ptPoco.UniqueId, ptPoco))
            {
                await NotifyRateLimitModelsCreated(EnsureThatAllKeysHaveAllRateLimitTopics());
            }
        }

        /// <summary>
        /// Works like the basic and token bucket registrations: a duplicate UniqueId is ignored,
        /// and the first registration backfills models for every known key.
        /// </summary>
        public async Task RegisterPrivateEndOfPeriodTokenBucketRateLimitTopic(EndOfPeriodTokenBucketPrivateTopic ptPoco)
        {
            if (_privateEndOfPeriodTokenBucketTopics.TryAdd(ptPoco.UniqueId, ptPoco))
            {
                await NotifyRateLimitModelsCreated(EnsureThatAllKeysHaveAllRateLimitTopics());
            }
        }

        /// <summary>
        /// Registers an API key's unique id so that every registered private topic gets an
        /// <see cref="RateLimitScope.ApiKey"/> model for that key. Re-registering a key does nothing.
        /// </summary>
        public async Task RegisterPrivateApiKeyUniqueIdForRateLimits(string apiKeyUniqueId)
        {
            // The new key gets ApiKey models for every topic already registered. Topics registered
            // later reach it through the same backfill.
            if (_privateApiKeyUniqueIds.Add(apiKeyUniqueId))
            {
                await NotifyRateLimitModelsCreated(EnsureThatAllKeysHaveAllRateLimitTopics());
            }
        }

        /// <summary>
        /// Walks every key against every registered private topic of all three kinds and adds only
        /// the ApiKey models that are missing. Running it again adds nothing. It returns only the
        /// models this call actually added, so the models that already existed are not announced
        /// again.
        /// </summary>
        private List<IRateLimitModel> EnsureThatAllKeysHaveAllRateLimitTopics()
        {
            var newModels = new List<IRateLimitModel>();

            foreach (string apiKeyUniqueId in _privateApiKeyUniqueIds)
            {
                foreach (BasicPrivateTopic ptPoco in _privateBasicTopics.Values)
                {
                    string modelUniqueId = RateLimitHelper.GetRateLimitModelUniqueId(
                        RateLimitScope.ApiKey, apiKeyUniqueId, ptPoco.HttpRequestorId, ptPoco.Topic);

                    // A model made through the Create methods under the same ApiKey id, requestor
                    // and topic counts as present, so no private-topic model replaces it.
                    if (!_rateLimitModels.ContainsKey(modelUniqueId))
                    {
                        var model = new BasicRateLimitModel(this, RateLimitScope.ApiKey, apiKeyUniqueId, ptPoco.HttpRequestorId, ptPoco.Topic, ExchangeName, ptPoco.Limit, DefaultPercentageQueueLengthToNotify, Logger);
                        if (TryAddRateLimitModel(modelUniqueId, model))
                        {
                            newModels.Add(model);
                        }
                    }
                }

                foreach (TokenBucketPrivateTopic ptPoco in _privateTokenBucketTopics.Values)
                {
                    string modelUniqueId = RateLimitHelper.GetRateLimitModelUniqueId(
                        RateLimitScope.ApiKey, apiKeyUniqueId, ptPoco.HttpRequestorId, ptPoco.Topic);

                    if (!_rateLimitModels.ContainsKey(modelUniqueId))
                    {
                        // Private token bucket topics get the same 200 ms minimum interval
                        // adjustment as CreateTokenBucketRateLimitModel.
                        var (adjustedRate, adjustedTimeIntervalInMilliseconds) = GetAdjustedTokenBucketRateAndIntervalMilliseconds(ptPoco.TokensPerInterval, ptPoco.TimeIntervalInMilliseconds);

                        // The topic's Limit is passed in the burst position, next to the adjusted
                        // rate and interval.
                        var model = new TokenBucketRateLimitModel(this, RateLimitScope.ApiKey, apiKeyUniqueId, ptPoco.HttpRequestorId, ptPoco.Topic, ExchangeName, adjustedRate, ptPoco.Limit, adjustedTimeIntervalInMilliseconds, DefaultPercentageQueueLengthToNotify, Logger);
                        if (TryAddRateLimitModel(modelUniqueId, model))
                        {
                            newModels.Add(model);
                        }
                    }
                }

                foreach (EndOfPeriodTokenBucketPrivateTopic ptPoco in _privateEndOfPeriodTokenBucketTopics.Values)
                {
                    string modelUniqueId = RateLimitHelper.GetRateLimitModelUniqueId(
                        RateLimitScope.ApiKey, apiKeyUniqueId, ptPoco.HttpRequestorId, ptPoco.Topic);

                    if (!_rateLimitModels.ContainsKey(modelUniqueId))
                    {
                        var model = new EndOfPeriodTokenBucketRateLimitModel(this, RateLimitScope.ApiKey, apiKeyUniqueId, ptPoco.HttpRequestorId, ptPoco.Topic, ExchangeName, ptPoco.Limit, ptPoco.TimeSpan, DefaultPercentageQueueLengthToNotify, Logger);
                        if (TryAddRateLimitModel(modelUniqueId, model))
                        {
                            newModels.Add(model);
                        }
                    }
                }
            }

            return newModels;
        }

        // Sends each new model's snapshot to the subscribers, as is done for request-driven updates.
        private async Task NotifyRateLimitModelsCreated(List<IRateLimitModel> models)
        {
            // Registrations that added no model, such as duplicates or a topic with no registered
            // keys, produce no notification.
            if (models.Count == 0)
            {
                return;
            }

            // All snapshots are awaited first, then raised together on one background task.
            RateLimitSnapshotDTO[] snapshots = await Task.WhenAll(models.Select(x => x.GetSnapshot()));
            ModelRateLimitsChangedNotifyOnBackgroundThread(snapshots.ToList());
        }

        public Task UpdateRateLimits(List<RateLimitAvailable> availableRateLimits)
        {
            // The three public overloads differ only in which Update overload each observation is
            // passed to. Resolution and notification are shared by the generic method below.
            return UpdateRateLimits(availableRateLimits, (model, available) => model.Update(available));
        }

        public Task UpdateRateLimits(List<RateLimitUsed> usedRateLimits)
        {
            return UpdateRateLimits(usedRateLimits, (model, used) => model.Update(used));
        }

        public Task UpdateRateLimits(List<RateLimitLimit> rateLimits)
        {
            return UpdateRateLimits(rateLimits, (model, limit) => model.Update(limit));
        }

        // Resolves each observation's model, logging a debug per unresolvable one, then applies the
        // update to the rest concurrently, snapshotting the changed models once all updates have finished.
        private async Task UpdateRateLimits<T>(List<T> observations, Func<IRateLimitModel, T, Task> update) where T : RateLimitObservation
        {
            var resolved = new List<(IRateLimitModel Model, T Observation)>(observations.Count);

            foreach (T observation in observations)
            {
                // Observations are resolved with the same User, ApiKey, Bob order used for
                // charging. An update for a key's user therefore lands on the User model when one
                // exists.
                if (TryResolveRateLimitModel(observation.ApiKeyUniqueId, observation.RequestorId, observation.Topic, out IRateLimitModel model))
                {
                    resolved.Add((model, observation));
                }
                else
                {
                    await Logger.LogDebugMessageOnce("Received a " + typeof(T).Name + " update but we don't have a model for it in "
                        + GetType().Name + ". Requestor: " + observation.RequestorId + " Topic: " + observation.Topic);
                }
            }

            if (resolved.Count == 0)
            {
                return;
            }

            // All updates run concurrently, so observations for different models do not wait on
            // each other. Two observations that resolve to the same model are also applied
            // concurrently.
            await Task.WhenAll(resolved.Select(async x =>
            {
                await update(x.Model, x.Observation);
            })).WithAggregatedExceptions();

            // One snapshot is taken per resolved observation, so a model hit by two observations
            // is reported twice.
            var changedModels = (await Task.WhenAll(resolved.Select(x => x.Model.GetSnapshot()))).ToList();
            ModelRateLimitsChangedNotifyOnBackgroundThread(changedModels);
        }

        // Empties the models the request was charged against and, at most every 10 seconds, reports
        // their snapshots to the monitor.
        public void RateLimitsExceeded(string apiKeyUniqueId, string httpRequestorId, QueryParameters qp)
        {
            // This fires and forgets, so the caller returns immediately. Failures are logged, and
            // a failure while logging is swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    List<RateLimitTopicAndWeight> topicsAndWeights = await GetRateLimitTopicsAndWeights(qp);
                    var snapshots = new List<RateLimitSnapshotDTO>();

                    foreach (RateLimitTopicAndWeight taw in topicsAndWeights)
                    {
                        if (TryResolveRateLimitModel(apiKeyUniqueId, httpRequestorId, taw.Topic, out IRateLimitModel model))
                        {
                            // Reporting zero available through the normal update path empties each
                            // model, even the ones whose monitor report is throttled away.
                            await model.Update(new RateLimitAvailable(apiKeyUniqueId, httpRequestorId, taw.Topic, 0));
                            snapshots.Add(await model.GetSnapshot());
                        }
                    }

                    DateTime nowUtc = SWDateTime.UTCNow;

                    // The throttle is read and written without a lock. The snapshots are still
                    // built when the report is suppressed.
                    if (nowUtc > _lastWarningTimeRatesExceeded.AddSeconds(10))
                    {
                        _lastWarningTimeRatesExceeded = nowUtc;
                        _rateLimitMonitor?.RateLimitsExceeded(snapshots);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        await Logger.Error(e, "RateLimitsExceeded");
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        public void IPBanned(DateTime bannedUntilUTC)
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    DateTime nowUtc = SWDateTime.UTCNow;

                    // The ten second throttle has its own timestamp, separate from the exceeded
                    // and running-low warnings.
                    if (nowUtc > _lastNotificationIPBanned.AddSeconds(10))
                    {
                        _lastNotificationIPBanned = nowUtc;

                        IPBannedDTO dto = new IPBannedDTO();
                        dto!.ExchangeName = ExchangeName;
                        dto.BannedUntilUTC = bannedUntilUTC;

                        _rateLimitMonitor?.IPBanned(dto);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        await Logger.Error(e, "IPBanned");
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        public void ModelRateLimitChanged(bool useBackgroundThreadToNotify, RateLimitSnapshotDTO snapshot)
        {
            if (_disposed || OnRateLimitChanged == null) // No need to do anything if there's no event subscriptions
            {
                return;
            }

            // The background path invokes handlers off the caller's thread and logs their
            // exceptions. The direct path invokes them on the caller's thread, so a handler
            // exception reaches the caller.
            if (useBackgroundThreadToNotify)
            {
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The handler is read again inside the task, because subscribers may have
                        // left between the early check and the moment the task runs.
                        EventHandler<RateLimitSnapshotDTO> handler = OnRateLimitChanged;
                        if (handler == null)
                        {
                            return;
                        }

                        handler.Invoke(this, snapshot);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            await Logger.Error(e, "ModelRateLimitChanged");
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
            else
            {
                OnRateLimitChanged?.Invoke(this, snapshot);
            }
        }

        private void ModelRateLimitsChangedNotifyOnBackgroundThread(List<RateLimitSnapshotDTO> snapshots)
        {
            if (_disposed || OnRateLimitChanged == null) // No need to do anything if there's no event subscriptions
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    // One task raises the snapshots in list order. An exception from a handler
                    // stops the remaining snapshots in this batch.
                    foreach (RateLimitSnapshotDTO snapshot in snapshots)
                    {
                        OnRateLimitChanged?.Invoke(this, snapshot);
                    }
                }
                catch (Exception e)
                {
                    try
                    {
                        await Logger.Error(e, "ModelRateLimitsChangedNotifyOnBackgroundThread");
                    }
                    catch (Exception)
                    {
                    }
                }
            });
        }

        public void ModelRateLimitsRunningLow(RateLimitSnapshotDTO snapshot)
        {
            if (_disposed)
            {
                return;
            }

            DateTime nowUtc = SWDateTime.UTCNow;

            // The throttle is checked on the caller's thread, and only the monitor call moves to a
            // background task. A second call within ten seconds returns without doing anything.
            if (nowUtc > _lastWarningTimeRatesLow.AddSeconds(10))
            {
                _lastWarningTimeRatesLow = nowUtc;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        _rateLimitMonitor?.RateLimitsRunningLow(snapshot);
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            await Logger.Error(e, "ModelRateLimitsRunningLow");
                        }
                        catch (Exception)
                        {
                        }
                    }
                });
            }
        }

        /// <summary>
        /// This covers every model of every scope. GetDirtySnapshot is synchronous, so the task is
        /// already complete when it is returned.
        /// </summary>
        public Task<List<RateLimitSnapshotDTO>> GetDirtyRateLimitSnapshots()
        {
            var current = new List<RateLimitSnapshotDTO>();

            foreach (IRateLimitModel model in _rateLimitModels.Values)
            {
                current.Add(model.GetDirtySnapshot());
            }

            return Task.FromResult(current);
        }

        // Dirty snapshots of the models that belong to the given API key (see IsRateLimitForApiKey).
        public Task<List<RateLimitSnapshotDTO>> GetRateLimitSnapshots(string apiKeyUniqueId)
        {
            var dtos = new List<RateLimitSnapshotDTO>();

            foreach (IRateLimitModel model in _rateLimitModels.Values)
            {
                // Bob models match every key here, as long as their scope id equals the current
                // BobScopeId.
                if (IsRateLimitForApiKey(model.Scope, model.ScopeId, apiKeyUniqueId))
                {
                    dtos.Add(model.GetDirtySnapshot());
                }
            }

            return Task.FromResult(dtos);
        }

        /// <summary>
        /// Retrieves the snapshots of the API key and user scoped models that belong to the given
        /// API key, reported for that key. Bob scoped models are left out.
        /// </summary>
        public Task<List<RateLimitSnapshotDTO>> GetPrivateRateLimitSnapshots(string apiKeyUniqueId)
        {
            var dtos = new List<RateLimitSnapshotDTO>();

            foreach (IRateLimitModel model in _rateLimitModels.Values)
            {
                if (model.Scope == RateLimitScope.Bob)
                {
                    continue;
                }

                if (IsRateLimitForApiKey(model.Scope, model.ScopeId, apiKeyUniqueId))
                {
                    dtos.Add(RateLimitHelper.ReportedForApiKey(model.GetDirtySnapshot(), apiKeyUniqueId));
                }
            }

            return Task.FromResult(dtos);
        }

        /// <summary>
        /// Retrieves the snapshots of the Bob scoped models.
        /// </summary>
        public Task<List<RateLimitSnapshotDTO>> GetBobRateLimitSnapshots()
        {
            var dtos = new List<RateLimitSnapshotDTO>();

            foreach (IRateLimitModel model in _rateLimitModels.Values)
            {
                if (model.Scope == RateLimitScope.Bob)
                {
                    dtos.Add(model.GetDirtySnapshot());
                }
            }

            return Task.FromResult(dtos);
        }

        /// <summary>
        /// Snapshot of the model a request with these ids is charged against, or null if there is none.
        /// </summary>
        public async Task<RateLimitSnapshotDTO> GetRateLimitSnapshot(string apiKeyUniqueId, string requestorId, string topic)
        {
            // This uses the same resolution as charging, so the snapshot is that of the model a
            // request with these ids would be charged to.
            if (!TryResolveRateLimitModel(apiKeyUniqueId, requestorId, topic, out IRateLimitModel model))
            {
                return null;
            }

            return await model.GetSnapshot();
        }

        public void PrivateExchangeUnloaded(string apiKeyUniqueId)
        {
            if (string.IsNullOrEmpty(apiKeyUniqueId))
            {
                return;
            }

            // The key is removed from the registry first, so later topic registrations do not
            // rebuild its ApiKey models.
            _privateApiKeyUniqueIds.TryRemove(apiKeyUniqueId);
            // The mapping is dropped before the check below, so that check only sees other keys.
            // For example, if keys A and B both map to user u, unloading A keeps u's User models,
            // and unloading B afterwards removes them.
            _rateLimitUserIds.TryRemove(apiKeyUniqueId, out string userId);

            // Remove this key's ApiKey-scope models, and its user's User-scope models when no other key
            // still maps to that user.
            bool anyKeyStillMapsToThatUser = userId != null && _rateLimitUserIds.ValuesList.Contains(userId);

            // Ids are collected in full before any removal, so the map is not changed while it is
            // being enumerated. Only models that are actually removed get disposed.
            var keysToRemove = new List<string>();
            foreach (IRateLimitModel model in _rateLimitModels.Values)
            {
                bool isThisKeysApiKeyModel = model.Scope == RateLimitScope.ApiKey && model.ScopeId == apiKeyUniqueId;
                bool isThisKeysUserModel = model.Scope == RateLimitScope.User && model.ScopeId == userId && !anyKeyStillMapsToThatUser;
                if (isThisKeysApiKeyModel || isThisKeysUserModel)
                {
                    keysToRemove.Add(model.RateLimitModelUniqueId);
                }
            }

            foreach (string modelUniqueId in keysToRemove)
            {
                if (_rateLimitModels.TryRemove(modelUniqueId, out IRateLimitModel model))
                {
                    model.Dispose();
                }
            }
        }

        public void Dispose()
        {
            // The flag is set before the models are disposed, so notifications raised while
            // shutting down return early. Registered keys, user ids and private topics are kept.
            _disposed = true;
            foreach (IRateLimitModel model in _rateLimitModels.Values)
            {
                model?.Dispose();
            }

            _rateLimitModels.Clear();
        }

        /// <summary>
        /// Each returned entry is charged to the model resolved for its topic. An entry whose topic
        /// equals SharedRateLimitTopic should come back with Shared set.
        /// </summary>
        protected abstract Task<List<RateLimitTopicAndWeight>> GetRateLimitTopicsAndWeights(QueryParameters qp);
    }
}
