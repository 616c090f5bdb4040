/*
 * Runs the private, account-level side of a Lighter exchange connection: signed transactions,
 * authenticated REST queries and the private websocket feed. Init must finish before any
 * transaction method is used, because it resolves the account, the API key index, the auth signer,
 * the starting nonce, the account tier and the per-tier rate-limit models. Each transaction method
 * takes _nonceSemaphore and draws a strictly increasing nonce from GetNextNonce. It then signs
 * through _lighterAuthManager and posts through SendTransaction or SendBatchTransaction, which
 * charge rate-limit topics chosen by transaction type and tier. Websocket data channels fan out to
 * callback sets managed by ChangeChannelSubscribers, while account_tx results from this API key
 * are cached by transaction hash for the TryGet…Feedback methods; the Get…Rest methods fetch the
 * same outcomes over REST. A one-shot timer, re-armed every five minutes, rechecks the account
 * tier and warns if it changed.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Exchanges.ApiKeyHelpers;
using MITEVEX.Engine.Time;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    /// <summary>
    /// Private exchange bound to one Lighter account; it reads the account index, the secret and
    /// the key id from Requestor.Key.
    /// </summary>
    public class LighterPrivateExchange : PrivateExchangeBase
    {
        /// <summary>
        /// Tier read from the accountLimits response by GetLighterAccountTier. It decides which
        /// rate-limit models CreateRateLimitModel builds and whether order transactions are charged
        /// to VolumeQuota or to TxDefault.
        /// </summary>
        internal enum LighterAccountTier
        {
            Standard,
            Plus,
            Premium
        }

        /// <summary>
        /// Chain id handed to every signer created here; both signed transactions and auth tokens
        /// are built with it.
        /// </summary>
        internal const int MainNetChainId = 304;
        /// <summary>
        /// Integrator account that RevokeIntegrator targets; HasApprovedIxnorenAsIntegrator checks
        /// for the same value, written there as a literal.
        /// </summary>
        internal const long IntegratorAccountIndex = 732858;
        /// <summary>
        /// Fee floor, in hundredths of a basis point, that HasApprovedIxnorenAsIntegrator requires
        /// on all four approved max fees, also written there as a literal; 100 hundredths is one
        /// basis point.
        /// </summary>
        internal const int IntegratorMaxFeeInHundredthsOfBps = 100;
        internal const int IntegratorExpireyYears = 5;

        /// <summary>
        /// GetNextNonce throws once the next nonce would pass this value, so a key whose counter
        /// reaches it can sign no further transactions.
        /// </summary>
        private const long _maxLighterSkipNonceValue = 140737488355326; // 2^47 - 2

        /// <summary>
        /// Parsed from the key's third entry in the constructor and fixed afterwards. It is sent as
        /// account_index or value on the account queries, and it is the owner id matched against
        /// maker and taker orders.
        /// </summary>
        internal long AccountIndex { get; init; }
        /// <summary>
        /// Trading mode copied from the account record during Init.
        /// </summary>
        internal int InitialAccountTradingMode;
        /// <summary>
        /// True when the account record's AccountType is 0; set once in Init.
        /// </summary>
        internal bool IsMainAccount { get; private set; }
        /// <summary>
        /// Set only when the builder-code lookup in Init returns a value; a null result or an
        /// exception leaves it unchanged.
        /// </summary>
        internal bool HasApprovedIntegrator { get; private set; }

        /// <summary>
        /// REST requestor through which every query and transaction here is sent; its
        /// HttpRequestorId scopes all the rate-limit models this class creates.
        /// </summary>
        private LighterMainnetHttpRequestor _mainNetRequestor;
        /// <summary>
        /// Private websocket whose messages are delivered to ProcessWebSocketMessage.
        /// </summary>
        private LighterPrivateDataWebSocket _lighterPrivateDataWebSocket;

        /// <summary>
        /// One-shot timer: each tick re-arms it in its finally block once the work is done, so two
        /// ticks never run at the same time.
        /// </summary>
        private System.Threading.Timer _rateLimitUpdateTimer;

        /// <summary>
        /// Callback sets, one per websocket data channel. In ChangeChannelSubscribers the size of a
        /// set decides when its channel is subscribed or unsubscribed, and the Handle… methods
        /// notify a snapshot of the set.
        /// </summary>
        private ConcurrentHashSet<Func<List<LighterAccountAssets>, Task>> _accountAllAssetsSubscribers = new ConcurrentHashSet<Func<List<LighterAccountAssets>, Task>>();
        private ConcurrentHashSet<Func<List<LighterUserStats>, Task>> _userStatsSubscribers = new ConcurrentHashSet<Func<List<LighterUserStats>, Task>>();
        private ConcurrentHashSet<Func<List<LighterPosition>, Task>> _accountAllPositionsSubscribers = new ConcurrentHashSet<Func<List<LighterPosition>, Task>>();
        private ConcurrentHashSet<Func<List<LighterUserOrder>, Task>> _accountAllOrdersSubscribers = new ConcurrentHashSet<Func<List<LighterUserOrder>, Task>>();
        private ConcurrentHashSet<Func<List<LighterUserTrade>, Task>> _accountAllTradesSubscribers = new ConcurrentHashSet<Func<List<LighterUserTrade>, Task>>();
        /// <summary>
        /// Filled by HandleTxUpdate from account_tx messages and keyed by transaction hash. Each
        /// entry holds the order id and placement feedback of a CreateOrder signed by this API key.
        /// </summary>
        private SWConcDictionary<string, (string orderId, LighterOrderPlacementFeedback placementFeedback)> _accountOrderHashToOrderId = new SWConcDictionary<string, (string orderId, LighterOrderPlacementFeedback)>();
        /// <summary>
        /// Amend outcome by transaction hash: an empty string means the transaction carried no
        /// AppError; otherwise the value is the error message.
        /// </summary>
        private SWConcDictionary<string, string> _accountAmendOrderHashToErrorMessage = new SWConcDictionary<string, string>();
        /// <summary>
        /// Cancel outcome by transaction hash, using the same empty-string-or-message convention as
        /// the amend map.
        /// </summary>
        private SWConcDictionary<string, string> _accountCancelOrderHashToErrorMessage = new SWConcDictionary<string, string>();

        /// <summary>
        /// Holds the signer and auth-token provider for this key; its Init is called from this
        /// class's Init, before any signing or token request.
        /// </summary>
        private LighterAuthenticationManager _lighterAuthManager = new LighterAuthenticationManager();
        /// <summary>
        /// Makes taking a nonce and sending the transaction one critical section, so nonces are
        /// posted in the order they were handed out.
        /// </summary>
        private SemaphoreSlim _nonceSemaphore = new SemaphoreSlim(1,1);
        /// <summary>
        /// Serialises the subscriber counting and channel subscribe calls.
        /// </summary>
        private SemaphoreSlim _subscriptionSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Stays -1 until Init loads the server's next nonce or falls back to the clock;
        /// GetNextNonce only ever raises it.
        /// </summary>
        private long _nonce = -1;
        /// <summary>
        /// The requestor's sync context viewed as the Lighter-specific type; the cast throws if the
        /// requestor carries another kind.
        /// </summary>
        private LighterSyncContext _syncContext => (LighterSyncContext)Requestor.SyncContext;

        private LighterAccountTier _lighterAccountTier;
        /// <summary>
        /// L1 address of the account, set in Init. It is used for the rate-limit user registration
        /// and by GetLighterAccountsByL1Address.
        /// </summary>
        private string _l1Address;
        /// <summary>
        /// Index of this API key on the account, found in Init by matching the key's public id. It
        /// is used for signing, for the nonce lookup and to pick out this key's own transactions in
        /// HandleTxUpdate.
        /// </summary>
        private short _apiKeyIndex;

        /// <summary>
        /// Only parses the account index and builds the requestor and websocket; no network call
        /// happens until Init. A third key entry that is not a whole number aborts loading with an
        /// exception.
        /// </summary>
        public LighterPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, MITEVEX.Engine.ServicePackages.IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, MITEVEX.Models.Interfaces.ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
            if (!long.TryParse(this.Requestor.Key.ThirdEntry, out long accountIndex))
            {
                throw new Exception($"Could not parse account index {this.Requestor.Key.ThirdEntry} on Exchange {this.Bob.ExchangeName}. Account will not be loaded.");
            }

            this.AccountIndex = accountIndex;
            _mainNetRequestor = new LighterMainnetHttpRequestor(this.Requestor.Key, this.Requestor.SyncContext, Requestor.RestLogger, _exchangeServicePackage);
            // The websocket is given the auth manager's token provider, so REST queries and the
            // websocket draw tokens from the same source.
            _lighterPrivateDataWebSocket = new LighterPrivateDataWebSocket(this.ProcessWebSocketMessage, _lighterAuthManager.AuthTokenProvider, this.Requestor.Key, this.Logger, _exchangeServicePackage, _sWFunnel);
        }

        /// <summary>
        /// Order matters here. The API key index must be known before the auth manager and the
        /// nonce query use it. The auth manager must be initialised before GetLighterAccountLimits
        /// requests a token. _lighterAccountTier must be set before CreateRateLimitModel switches
        /// on it.
        /// </summary>
        public override async Task Init()
        {
            //determine account index vs. sub account index
            LighterAccountsInfo accountsInfo = await GetLighterAccountsInfo();
            // A missing account aborts Init; GetLighterAccount returns null when the list is null
            // or holds no matching index.
            LighterAccount lighterAccount = GetLighterAccount(accountsInfo, AccountIndex) ?? throw new Exception("LighterAccount not found");
            this._l1Address = lighterAccount.L1Address;
            IsMainAccount = lighterAccount.AccountType == 0;

            // Ties this key's unique id to the account's L1 address for rate limiting.
            this._syncContext.RegisterRateLimitUserId(((ApiKeyDTO)this.Requestor.Key).UniqueId, this._l1Address);

            _mainNetRequestor.UseForAccount();
            // Matches the key's Id against the account's listed public keys; no match aborts Init.
            _apiKeyIndex = await GetApiKeyIndex() ?? throw new Exception("Lighter Api Key Index not found");
            InitialAccountTradingMode = lighterAccount.AccountTradingMode;

            _lighterAuthManager.Init(this._mainNetRequestor.URL_LIVE, this.Requestor.Key.Secret, MainNetChainId, _apiKeyIndex, this.AccountIndex);
            // A failed builder-code approval lookup is logged but not thrown, so Init goes on with
            // HasApprovedIntegrator unchanged.
            try
            {
                var approved = await BranTheBuilder.HasSignedBuilderCodeInternal(((ApiKeyDTO)Requestor.Key).Site, ((ApiKeyDTO)Requestor.Key).ExchangeName, AccountIndex.ToString());
                // A null result means approval could not be determined; the flag is then left as
                // it was.
                if (approved != null) HasApprovedIntegrator = approved.Value;
            }
            catch (Exception ex)
            {
                await this.Logger.Error(ex);
            }

            // Uses _apiKeyIndex, which is why this call comes after the key lookup.
            LighterNextNonce lighterNextNonce = await GetNextLighterNonce();
            if(lighterNextNonce.Nonce != null) {
                _nonce = lighterNextNonce.Nonce.Value;
            } else {
                // Called only for its side effect: starting from -1, it sets _nonce to the current
                // time in milliseconds.
                GetNextNonce();
            }
            
            // account_tx is subscribed directly, with no subscriber set, so transaction feedback
            // is collected from Init onwards whether or not any caller subscribes to data
            // channels.
            await this._lighterPrivateDataWebSocket.SubscribeToAccountAllTxs(SWSubscribeType.Subscribe, this.AccountIndex.ToString());

            LighterAccountLimit lighterAccountLimits = await GetLighterAccountLimits();
            _lighterAccountTier = GetLighterAccountTier(lighterAccountLimits.UserTierName);

            // EffectiveLitStakes matters only for the Premium tier, where it sizes the send-tx
            // budget.
            await CreateRateLimitModel(lighterAccountLimits.EffectiveLitStakes);

            // The first tier check fires five minutes after Init. Timeout.Infinite as the period
            // makes each firing a single one, re-armed by the tick itself.
            _rateLimitUpdateTimer = new System.Threading.Timer(_rateLimitUpdateTimerTick);
            _rateLimitUpdateTimer.Change(5 * 60 * 1000, Timeout.Infinite);
        }

        /// <summary>
        /// Checks an account record for a live integrator approval. An entry passes when its index
        /// is 732858, its ApprovalExpiry in milliseconds is still ahead of now, and all four max
        /// fees are at least 100. Example: an unexpired entry with perps fees of 100 and 100 but a
        /// spot maker fee of 50 fails. Any single passing entry returns true, and a null list
        /// returns false.
        /// </summary>
        internal static bool HasApprovedIxnorenAsIntegrator(LighterAccount lighterAccount)
        {
            if (lighterAccount.ApprovedIntegrators == null) return false;
            // Current time in milliseconds, the same unit ApprovalExpiry is compared in.
            long currentTimeMs = TimeUtils.MillisecondsFromDateTimeUTC(SWDateTime.UTCNow);

            Func<LighterApprovedIntegrator, bool> aprovedIxnoren = (x) => x.AccountIndex == 732858
                && x.ApprovalExpiry > currentTimeMs
                && x.MaxPerpsMakerFee >= 100
                && x.MaxPerpsTakerFee >= 100
                && x.MaxSpotMakerFee >= 100
                && x.MaxSpotTakerFee >= 100;

            if (lighterAccount.ApprovedIntegrators.Any(x => aprovedIxnoren(x)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Standard tier: a MainNetStandardTopic sized 60 and a MainNetWeightedTopic sized 24000,
        /// both over a 60 000 ms period and scoped sharedByUser under the key's UniqueId.
        /// </summary>
        private void CreateStandardAccountRateLimits() {
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "MainNetStandardTopic",
                60,
                60,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "MainNetWeightedTopic",
                24000,
                24000,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
        }

        /// <summary>
        /// Plus tier: the same weighted topic, a fixed MainNetSendTxTopic sized 4000 per 60 000 ms,
        /// and a basic VolumeQuota model with a limit of 15 000 000.
        /// </summary>
        private async Task CreatePlusAccountRateLimits() {
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "MainNetWeightedTopic",
                24000,
                24000,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "MainNetSendTxTopic",
                4000,
                4000,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            // The VolumeQuota figure set here is only a starting value; SendTransaction and
            // SendBatchTransaction overwrite it with the server's VolumeQuotaRemaining after each
            // send that used quota.
            await this.Requestor.SyncContext.CreateBasicRateLimitModel(
            scope: RateLimitScope.sharedByUser,
            apiKeyUniqueId: ((ApiKeyDTO)Requestor.Key).UniqueId,
            requestorId: this._mainNetRequestor.HttpRequestorId,
            topic: "VolumeQuota",
            limit: 15000000,
            percQueueLengthToNotify: this._syncContext.DefaultPercentageQueueLengthToNotify);
        }

        /// <summary>
        /// Premium tier: the same as Plus, except that MainNetSendTxTopic is sized from staked LIT
        /// by GetTxRequestsPerMinFromStakedLIT.
        /// </summary>
        private async Task CreatePremiumAccountRateLimits(int mainNetSendTxReqsPerMin) {
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "MainNetWeightedTopic",
                24000,
                24000,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "MainNetSendTxTopic",
                mainNetSendTxReqsPerMin,
                mainNetSendTxReqsPerMin,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            await this.Requestor.SyncContext.CreateBasicRateLimitModel(
            scope: RateLimitScope.sharedByUser,
            apiKeyUniqueId: ((ApiKeyDTO)Requestor.Key).UniqueId,
            requestorId: this._mainNetRequestor.HttpRequestorId,
            topic: "VolumeQuota",
            limit: 15000000,
            percQueueLengthToNotify: this._syncContext.DefaultPercentageQueueLengthToNotify);
        }

        /// <summary>
        /// Creates the per-transaction-type buckets that every tier shares, then the tier's own
        /// models. The topic names must stay identical to the strings
        /// GetSendTxRateLimitTopicAndWeights returns, because those are the keys each send is
        /// charged against.
        /// </summary>
        private async Task CreateRateLimitModel(decimal? effectiveLitStakes) {
            // TxDefault takes the transaction types with no bucket of their own, plus order
            // transactions on non-Premium accounts.
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxDefault",
                40,
                40,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2Withdraw",
                2,
                2,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);

            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2CreateSubAccount",
                2,
                2,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2CreatePublicPool",
                2,
                2,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2UpdateLeverage",
                40,
                40,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2ChangePubKey",
                300,
                300,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2Transfer",
                120,
                120,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2MintShares",
                4,
                4,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "TxL2UnstakeAssets",
                4,
                4,
                60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);
            // FastWithdrawal is the only bucket here with an hourly period (60*60*1000 ms);
            // GetSendTxRateLimitTopicAndWeights never charges it.
            this.Requestor.SyncContext.CreateTokenBucketRateLimitModel(
                RateLimitScope.sharedByUser,
                ((ApiKeyDTO)Requestor.Key).UniqueId,
                this._mainNetRequestor.HttpRequestorId,
                "FastWithdrawal",
                10,
                10,
                60 * 60 * 1000,
                this._syncContext.DefaultPercentageQueueLengthToNotify);

            // Relies on _lighterAccountTier having been set from the account limits first, as Init
            // does.
            switch (this._lighterAccountTier) 
            {
                case LighterAccountTier.Standard:
                    CreateStandardAccountRateLimits();
                    break;
                case LighterAccountTier.Plus:
                    await CreatePlusAccountRateLimits();
                    break;
                case LighterAccountTier.Premium:
                    // For Premium the send-tx bucket size follows the stake; for example, 2500
                    // staked LIT gives 5000.
                    int mainNetSendTxReqsPerMin = GetTxRequestsPerMinFromStakedLIT(effectiveLitStakes);
                    await CreatePremiumAccountRateLimits(mainNetSendTxReqsPerMin);
                    break;
                default:
                    // Reached only if the field holds a value outside the three named tiers.
                    throw new Exception($"Unexpected LighterAccountTier {this._lighterAccountTier} on Exchange {this.Bob.ExchangeName}. Please ask a devolper to look into this.");
            }
        }

        /// <summary>
        /// async void because Timer callbacks return void. Every exception, including one thrown by
        /// logging, is caught here, because an exception escaping an async void method is raised on
        /// the thread pool and ends the process.
        /// </summary>
        private async void _rateLimitUpdateTimerTick(object state)
        {
            try
            {
                var lighterAccountLimits = await GetLighterAccountLimits();
                // Only detects a tier change and warns once; the rate-limit models built in Init
                // are left as they are.
                if (GetLighterAccountTier(lighterAccountLimits.UserTierName) != this._lighterAccountTier)
                {
                    await this.Logger.LogWarningMessageOnce($"Detected account tier change on Exchange {((ApiKeyDTO)Requestor.Key).ExchangeName} for account {((ApiKeyDTO)Requestor.Key).AccountName}. Rate limit models may no longer be accuarate for this account. Please reload account to refresh rate limit models.");
                }
            }
            catch (Exception ex)
            {
                try
                {
                    await Logger.Error(ex);
                }
                catch (Exception)
                {
                }
                //swallowing ex
            }
            finally
            {
                // Re-arms for another five minutes whether the check succeeded or not; once
                // Dispose has set the field to null, this does nothing.
                _rateLimitUpdateTimer?.Change(5 * 60 * 1000, Timeout.Infinite);
            }
        }

        internal async Task<LighterAccountsInfo> GetLighterAccountsInfo()
        {
            // Discards the request time returned by GetLighterAccountsInfoWithReqTime.
            return (await GetLighterAccountsInfoWithReqTime()).lighterAccountsInfo;
        }

        /// <summary>
        /// Looks the account up by index. RequestTimeUTC is read from qp after the query has run,
        /// so the caller gets the time recorded on those parameters for this call.
        /// </summary>
        internal async Task<(LighterAccountsInfo lighterAccountsInfo, DateTime requestTimeUTC)> GetLighterAccountsInfoWithReqTime()
        {
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/account"
            };
            qp.Parameters.Add("by", "index");
            qp.Parameters.Add("value", AccountIndex);

            QueryResponseBase<LighterAccountsInfo> qrb = await this._mainNetRequestor.Query<LighterAccountsInfo>(qp);
            return (qrb.Result, qp.RequestTimeUTC);
        }

        /// <summary>
        /// Queries the same endpoint keyed by _l1Address instead of the index; the address is only
        /// known after Init.
        /// </summary>
        internal async Task<LighterAccountsInfo> GetLighterAccountsByL1Address()
        {
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/account"
            };
            qp.Parameters.Add("by", "l1_address");
            qp.Parameters.Add("value", _l1Address);

            QueryResponseBase<LighterAccountsInfo> qrb = await this._mainNetRequestor.Query<LighterAccountsInfo>(qp);
            return qrb.Result;
        }


        /// <summary>
        /// Sends an auth token, so it works only after Init has initialised the auth manager.
        /// </summary>
        internal async Task<LighterAccountLimit> GetLighterAccountLimits()
        {
            string authToken = await this._lighterAuthManager.AuthTokenProvider.RequestAuthToken();
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/accountLimits",
            };
            qp.Parameters.Add("account_index", AccountIndex);
            // The token goes in the authorization header rather than in the query string.
            qp.Headers.Add("authorization", authToken);
            
            QueryResponseBase<LighterAccountLimit> qrb = await this._mainNetRequestor.Query<LighterAccountLimit>(qp);
            return qrb.Result;
        }

        /// <summary>
        /// Linear search: returns the first account whose index matches, or null when Accounts is
        /// null or holds no match.
        /// </summary>
        internal static LighterAccount GetLighterAccount(LighterAccountsInfo accountsInfo, long accountIndex)
        {
            if (accountsInfo.Accounts == null) {  return null; }

            foreach (var acc in accountsInfo.Accounts)
            {
                if (acc.AccountIndex == accountIndex) return acc;
            }
            return null;
        }

        /// <summary>
        /// Finds the key's slot by comparing Requestor.Key.Id with each listed public key; returns
        /// null when none matches.
        /// </summary>
        private async Task<short?> GetApiKeyIndex()
        {
            return FindApiKeyIndex(await GetApiKeys(), Requestor.Key.Id);
        }

        private async Task<LighterApiKeysInfo> GetApiKeys()
        {
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/apikeys"
            };
            qp.Parameters.Add("account_index", AccountIndex);

            QueryResponseBase<LighterApiKeysInfo> qrb = await this._mainNetRequestor.Query<LighterApiKeysInfo>(qp);
            return qrb.Result;
        }

        /// <summary>
        /// Uses an exact, case-sensitive string comparison, and the first match wins.
        /// </summary>
        internal static short? FindApiKeyIndex(LighterApiKeysInfo lighterApiKeysInfo, string publicKey)
        {
            foreach (var apiKey in lighterApiKeysInfo.ApiKeys)
            {
                if (apiKey.PublicKey == publicKey) return apiKey.ApiKeyIndex;
            }
            return null;
        }

        /// <summary>
        /// Lists the account's maker-only key indexes. The auth token is passed in explicitly so
        /// ValidateApiKey can supply one from its own signer.
        /// </summary>
        private async Task<LighterMakerOnlyApiKeys> GetMakerOnlyApiKeys(string authToken)
        {
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/getMakerOnlyApiKeys"
            };
            qp.Parameters.Add("account_index", AccountIndex);
            qp.Headers.Add("authorization", authToken);

            QueryResponseBase<LighterMakerOnlyApiKeys> qrb = await this._mainNetRequestor.Query<LighterMakerOnlyApiKeys>(qp);
            return qrb.Result;
        }

        /// <summary>
        /// Runs the checks in order and returns at the first failure with Valid false and a
        /// message; reaching the end with Valid still true means every check passed. The checks
        /// are: the account query, the account's presence, the key's registration, maker-only
        /// status, and, when builder codes are required, the tier and the integrator approval.
        /// </summary>
        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            SWApiKeyValidationResultInfo validationResult = new SWApiKeyValidationResultInfo();
            validationResult.Valid = true;
            try
            {
                LighterAccountsInfo lighterAccountsInfo;
                
                try
                {
                    // A failed account query is reported as a likely wrong account index rather
                    // than falling through to the generic exception message below.
                    lighterAccountsInfo = await this.GetLighterAccountsInfo();
                }
                catch (Exception ex)
                {
                    await Logger.Error(ex);
                    validationResult.Valid = false;
                    validationResult.Error = "Failed to query Lighter account. Please ensure account index is correct.";
                    return validationResult;
                }
                if (GetLighterAccount(lighterAccountsInfo, this.AccountIndex) == null)
                {
                    validationResult.Valid = false;
                    validationResult.Error = "Did not find an account associated with account index.";
                    return validationResult;
                }

                short? keyIndex = await GetApiKeyIndex();
                if (keyIndex == null)
                {
                    validationResult.Valid = false;
                    validationResult.Error = "Api public key is not associated with account index.";
                    return validationResult;
                }

                // A fresh signer is built, so validation does not depend on Init having configured
                // _lighterAuthManager.
                LighterSigner signer = new LighterSigner();
                signer.CreateClient(_mainNetRequestor.URL_LIVE, Requestor.Key.Secret, MainNetChainId, keyIndex.Value, this.AccountIndex);

                // The token lasts thirty minutes, more than enough for the single query it
                // authorises.
                DateTime authTokenExpiryUTC = SWDateTime.UTCNow.AddMinutes(30);
                // Rebuilds the value from its ticks with DateTimeKind.Utc, so the expiry is marked
                // UTC whatever kind UTCNow carried.
                DateTime expiryFinalUTC = new DateTime(authTokenExpiryUTC.Ticks, DateTimeKind.Utc);
                string authToken = signer.CreateAuthToken(expiryFinalUTC, keyIndex.Value, this.AccountIndex);

                LighterMakerOnlyApiKeys makerOnlyApiKeys = await GetMakerOnlyApiKeys(authToken);
                // A null index list counts as no maker-only keys.
                if (makerOnlyApiKeys.ApiKeyIndexes != null && makerOnlyApiKeys.ApiKeyIndexes.Contains(keyIndex.Value))
                {
                    validationResult.Valid = false;
                    validationResult.Error = "Ixnoren does not support Lighter maker only keys.";
                    return validationResult;
                }

                if (validationParameter.IsRequiredToSignBuilderCodes)
                {
                    var plusOrPremiumAccount = await ApiKeyPreLoadService.IsLighterAccountTierSupportedInternal(Requestor.Key.Id, Requestor.Key.Secret, AccountIndex.ToString());
                    // Null means the tier could not be determined, and that fails validation
                    // rather than passing it.
                    if (plusOrPremiumAccount == null)
                    {
                        validationResult.Valid = false;
                        validationResult.Error = "Could not determine if account tier is supported.";
                        return validationResult;
                    }
                    if (!plusOrPremiumAccount.Value)
                    {
                        validationResult.Valid = false;
                        validationResult.Error = "Account tier is not supported, please upgrade to a plus or premium account.";
                        return validationResult;
                    }
                    var integratorApproved = await BranTheBuilder.HasSignedBuilderCodeInternal(((ApiKeyDTO)Requestor.Key).Site, ((ApiKeyDTO)Requestor.Key).ExchangeName, AccountIndex.ToString());
                    // As with the tier check, an undetermined approval (null) is a failure.
                    if (integratorApproved == null)
                    {
                        validationResult.Valid = false;
                        validationResult.Error = "Could not determine if Integrator has been approved.";
                        return validationResult;
                    }
                    if(!integratorApproved.Value)
                    {
                        validationResult.Valid = false;
                        validationResult.Error = "Integrator has not been approved. Please approve Integrator.";
                        return validationResult;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception fails validation with a generic message; the detail
                // goes only to the log.
                validationResult.Valid = false;
                validationResult.Error = $"Encountered exception when attempting to validate API key";
                await Logger.Error(ex.ToString());
            }
            return validationResult;
        }

        /// <summary>
        /// Reference-counts callbacks for one websocket channel. The channel is subscribed when the
        /// set reaches one callback and unsubscribed when its last callback is removed. Adding a
        /// callback already in the set leaves the count unchanged, and removing one that is not
        /// there does nothing. _subscriptionSemaphore keeps each count check and its channel call
        /// together, so concurrent first subscribers cannot both subscribe, or both skip
        /// subscribing.
        /// </summary>
        private async Task ChangeChannelSubscribers<T>(SWSubscribeType subscribeType, ConcurrentHashSet<Func<List<T>, Task>> subscribers, Func<List<T>, Task> callback,
                                                       Func<SWSubscribeType, string, Task> subscribeChannel)
        {
            await this._subscriptionSemaphore.WaitAsync();
            try
            {
                if (subscribeType == SWSubscribeType.Subscribe)
                {
                    if (!subscribers.Contains(callback))
                    {
                        subscribers.Add(callback);
                    }

                    if (subscribers.Count == 1)
                    {
                        await subscribeChannel(subscribeType, this.AccountIndex.ToString());
                    }
                }
                else
                {
                    // Only a removal that actually happens and empties the set unsubscribes the
                    // channel.
                    var removed = subscribers.TryRemove(callback);
                    if (removed && subscribers.Count == 0)
                    {
                        await subscribeChannel(subscribeType, this.AccountIndex.ToString());
                    }
                }
            }
            finally
            {
                this._subscriptionSemaphore.Release();
            }
        }

        /// <summary>
        /// Each wrapper pairs one callback set with the websocket method for the matching channel.
        /// </summary>
        internal Task SubscribeToAccountAllAssets(SWSubscribeType subscribeType, Func<List<LighterAccountAssets>, Task> callback)
            => ChangeChannelSubscribers(subscribeType, _accountAllAssetsSubscribers, callback, this._lighterPrivateDataWebSocket.SubscribeToAccountAllAssets);

        internal Task SubscribeToUserStats(SWSubscribeType subscribeType, Func<List<LighterUserStats>, Task> callback)
            => ChangeChannelSubscribers(subscribeType, _userStatsSubscribers, callback, this._lighterPrivateDataWebSocket.SubscribeToUserStats);

        internal Task SubscribeToAccountAllPositions(SWSubscribeType subscribeType, Func<List<LighterPosition>, Task> callback)
            => ChangeChannelSubscribers(subscribeType, _accountAllPositionsSubscribers, callback, this._lighterPrivateDataWebSocket.SubscribeToAccountAllPositions);

        internal Task SubscribeToAccountAllOrders(SWSubscribeType subscribeType, Func<List<LighterUserOrder>, Task> callback)
            => ChangeChannelSubscribers(subscribeType, _accountAllOrdersSubscribers, callback, this._lighterPrivateDataWebSocket.SubscribeToAccountAllOrders);

        internal Task SubscribeToAccountAllTrades(SWSubscribeType subscribeType, Func<List<LighterUserTrade>, Task> callback)
            => ChangeChannelSubscribers(subscribeType, _accountAllTradesSubscribers, callback, this._lighterPrivateDataWebSocket.SubscribeToAccountAllTrades);

        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            throw new NotImplementedException($"{GetType().Name} does not read historical trades yet. Please log a feature request.");
        }

        /// <summary>
        /// Routes a private websocket message by its bare channel name. Each branch deserializes
        /// the whole message; a null result is logged once as a warning and the message is dropped.
        /// Unknown channels are warned about and ignored. lwb is not read here.
        /// </summary>
        private async Task ProcessWebSocketMessage(string pureChannel, string message, LighterWebSocketMessageBase? lwb)
        {
            switch (pureChannel)
            {
                //[Account All Asset Routes] https://apidocs.lighter.xyz/docs/account-assets
                case "account_all_assets":
                    LighterAccountAssets lighterAccountAssets = SWSerializer.Deserialize<LighterAccountAssets>(message);
                    if (lighterAccountAssets == null)
                    {
                        await this.Logger.LogWarningMessageOnce("LighterBosSocket deserialized an Account All Assets message to null. Please ask a developer to follow up on this: " + message.ToString());
                        return;
                    }
                    await this.HandleBalanceUpdate(lighterAccountAssets);
                    break;

                //[User Stats Routes] https://apidocs.lighter.xyz/docs/user-stats
                case "user_stats":
                    LighterUserStatsMessage lighterUserStatsMessage = SWSerializer.Deserialize<LighterUserStatsMessage>(message);
                    if (lighterUserStatsMessage == null)
                    {
                        await this.Logger.LogWarningMessageOnce("LighterBosSocket deserialized a User Stats message to null. Please ask a developer to follow up on this: " + message.ToString());
                        return;
                    }
                    // Only the Stats part of the user-stats message is passed on.
                    await this.HandleUserStatsUpdate(lighterUserStatsMessage.Stats);
                    break;

                //[Account All Positions Routes] https://apidocs.lighter.xyz/docs/account-positions
                case "account_all_positions":
                    LighterAccountPositions lighterPosition = SWSerializer.Deserialize<LighterAccountPositions>(message);
                    if (lighterPosition == null)
                    {
                        await this.Logger.LogWarningMessageOnce("LighterBosSocket deserialized an Account Positions message to null. Please ask a developer to follow up on this: " + message.ToString());
                        return;
                    }

                    await this.HandlePositionsUpdate(lighterPosition);
                    break;

                //[Account All Orders Routes] https://apidocs.lighter.xyz/docs/account-orders
                case "account_all_orders":
                    LighterUserOrders lighterUserOrders = SWSerializer.Deserialize<LighterUserOrders>(message);
                    if (lighterUserOrders == null)
                    {
                        await this.Logger.LogWarningMessageOnce("LighterBosSocket deserialized a User Orders message to null. Please ask a developer to follow up on this: " + message.ToString());
                        return;
                    }
                    await this.HandleOrdersUpdate(lighterUserOrders);
                    break;


                //[Account All Trades Routes] https://apidocs.lighter.xyz/docs/account-trades
                case "account_all_trades":
                    LighterUserTrades lighterUserTrades = SWSerializer.Deserialize<LighterUserTrades>(message);
                    if (lighterUserTrades == null)
                    {
                        await this.Logger.LogWarningMessageOnce("LighterBosSocket deserialized a User Trades message to null. Please ask a developer to follow up on this: " + message.ToString());
                        return;
                    }
                    await this.HandleTradesUpdate(lighterUserTrades);
                    break;

                //[Account Tx Routes] https://apidocs.lighter.xyz/docs/account-transactions
                case "account_tx":
                    // account_tx is the channel Init subscribes; its results feed the hash-keyed
                    // feedback maps.
                    LighterTxMessage lighterTxMessage = SWSerializer.Deserialize<LighterTxMessage>(message);
                    if (lighterTxMessage == null)
                    {
                        await this.Logger.LogWarningMessageOnce("LighterBosSocket deserialized an Account Tx message to null. Please ask a developer to follow up on this: " + message.ToString());
                        return;
                    }
                    await this.HandleTxUpdate(lighterTxMessage);
                    break;

                default:
                    await this.Logger.LogWarningMessageOnce($"LighterPrivateExchange does not know how to process a websocket message from channel " + pureChannel + " yet. Please log a request for a developer to fix this.");
                    break;
            }
        }

        /// <summary>
        /// Subscribers receive a snapshot copy of the callback set, and the single payload is
        /// wrapped in a one-item list to fit the list-typed callbacks.
        /// </summary>
        private async Task HandleBalanceUpdate(LighterAccountAssets lighterAccountAssets)
        {
            await this.NotifyChanges(_accountAllAssetsSubscribers.ToList(), new List<LighterAccountAssets>(1) { lighterAccountAssets });
        }

        private async Task HandleUserStatsUpdate(LighterUserStats lighterUserStats)
        {
            await this.NotifyChanges(_userStatsSubscribers.ToList(), new List<LighterUserStats>(1) { lighterUserStats });
        }

        private async Task HandlePositionsUpdate(LighterAccountPositions lighterAccountPositions)
        {
            // Positions is a map; only its values are forwarded, as a list.
            await this.NotifyChanges(_accountAllPositionsSubscribers.ToList(), lighterAccountPositions.Positions.Values.ToList());
        }

        /// <summary>
        /// Orders maps keys to order lists, which are flattened in enumeration order into one list:
        /// {k1:[a,b], k2:[c]} gives [a,b,c]. The Count check matters because Aggregate throws on an
        /// empty sequence; a null or empty update notifies no one.
        /// </summary>
        private async Task HandleOrdersUpdate(LighterUserOrders lighterUserOrders)
        {
            if (lighterUserOrders.Orders != null && lighterUserOrders.Orders.Count > 0)
                await this.NotifyChanges(_accountAllOrdersSubscribers.ToList(), lighterUserOrders.Orders.Values.Cast<IEnumerable<LighterUserOrder>>().Aggregate((x, y) => x.Concat(y)).ToList());
        }

        /// <summary>
        /// Flattens trades the same way as HandleOrdersUpdate, with the same guard that keeps
        /// Aggregate away from an empty sequence.
        /// </summary>
        private async Task HandleTradesUpdate(LighterUserTrades lighterUserTrades)
        {
            if (lighterUserTrades.Trades != null && lighterUserTrades.Trades.Values.Count > 0)
                await this.NotifyChanges(_accountAllTradesSubscribers.ToList(), lighterUserTrades.Trades.Values.Cast<IEnumerable<LighterUserTrade>>().Aggregate((x, y) => x.Concat(y)).ToList());
        }

        /// <summary>
        /// Records outcomes only for transactions signed by this API key, so other keys on the same
        /// account do not fill the maps. Results are keyed by transaction hash and overwrite any
        /// earlier entry for that hash. Transaction types without a feedback map are ignored.
        /// </summary>
        private async Task HandleTxUpdate(LighterTxMessage lighterTxMessage)
        {
            if (lighterTxMessage.Transactions == null) return;
            foreach (LighterAccountTx transaction in lighterTxMessage.Transactions) {
                if (transaction.ApiKeyIndex == this._apiKeyIndex)
                {
                    // The numeric type is cast to LighterTxType; values the enum does not name
                    // fall into default and are ignored.
                    LighterTxType txType = (LighterTxType)transaction.Type;
                    switch (txType)
                    {
                        case LighterTxType.ChangePubKey:
                        case LighterTxType.CreateSubAccount:
                        case LighterTxType.CreatePublicPool:
                        case LighterTxType.UpdatePublicPool:
                        case LighterTxType.Transfer:
                        case LighterTxType.Withdraw:
                        case LighterTxType.MintShares:
                        case LighterTxType.BurnShares:
                        case LighterTxType.UpdateLeverage:
                        case LighterTxType.CreateGroupedOrders:
                        case LighterTxType.UpdateMargin:
                        case LighterTxType.L1BurnShares:
                            break;
                        case LighterTxType.CreateOrder:
                            LighterOrderExecutionEventInfo createOrderEventInfo = SWSerializer.Deserialize<LighterOrderExecutionEventInfo>(transaction.EventInfo);
                            if (createOrderEventInfo == null)
                            {
                                await this.Logger.LogWarningMessageOnce($"{this.Bob.ExchangeName} deserialized an LighterOrderExecutionEventInfo to null. Please ask a developer to follow up on this: {transaction.EventInfo}");
                            }
                            else
                            {
                                var orderPlacementResult = GetOrderIdAndOrderPlacementFeedbackFromOrderExecutionEventInfo(createOrderEventInfo);
                                // Stored even when the event carries an AppError; in that case
                                // orderId is null and placementFeedback.Error holds the parsed
                                // error.
                                _accountOrderHashToOrderId[transaction.Hash] = orderPlacementResult;
                            }
                            break;
                        case LighterTxType.ModifyOrder:
                            LighterModifyOrderEventInfo modifyOrderEventInfo = SWSerializer.Deserialize<LighterModifyOrderEventInfo>(transaction.EventInfo);
                            if (modifyOrderEventInfo == null)
                            {
                                await this.Logger.LogWarningMessageOnce($"{this.Bob.ExchangeName} deserialized an LighterModifyOrderEventInfo to null. Please ask a developer to follow up on this: {transaction.EventInfo}");
                            }
                            else
                            {
                                // AppError is itself JSON text; if parsing gives null or a null
                                // Message, the raw text is stored instead.
                                if (!string.IsNullOrEmpty(modifyOrderEventInfo.AppError))
                                {
                                    var error = SWSerializer.Deserialize<LighterError>(modifyOrderEventInfo.AppError);
                                    _accountAmendOrderHashToErrorMessage[transaction.Hash] = error?.Message ?? modifyOrderEventInfo.AppError;
                                }
                                else
                                {
                                    // An empty string records an amend that completed with no
                                    // error, which differs from the null TryGetAmendOrderFeedback
                                    // returns for a hash not seen yet.
                                    _accountAmendOrderHashToErrorMessage[transaction.Hash] = string.Empty;
                                }
                            }
                            break;
                        case LighterTxType.CancelOrder:
                            LighterCancelOrderEventInfo cancelOrderEventInfo = SWSerializer.Deserialize<LighterCancelOrderEventInfo>(transaction.EventInfo);
                            if (cancelOrderEventInfo == null)
                            {
                                await this.Logger.LogWarningMessageOnce($"{this.Bob.ExchangeName} deserialized an LighterCancelOrderEventInfo to null. Please ask a developer to follow up on this: {transaction.EventInfo}");
                            }
                            else
                            {
                                if (!string.IsNullOrEmpty(cancelOrderEventInfo.AppError))
                                {
                                    var error = SWSerializer.Deserialize<LighterError>(cancelOrderEventInfo.AppError);
                                    // Stores the same error-or-raw-text value as the amend branch.
                                    _accountCancelOrderHashToErrorMessage[transaction.Hash] = error?.Message ?? cancelOrderEventInfo.AppError;
                                }
                                else
                                {
                                    // An empty string records a cancel with no error.
                                    _accountCancelOrderHashToErrorMessage[transaction.Hash] = string.Empty;
                                }
                            }
                            break;
                        case LighterTxType.CancelAllOrders:
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Holds the nonce lock across signing and the whole HTTP round trip, so a later nonce
        /// cannot be posted before an earlier one.
        /// </summary>
        internal async Task<LighterTxResponse> PlaceOrder(LighterPlaceOrderInfo lighterPlaceOrderInfo)
        {
            await this._nonceSemaphore.WaitAsync();
            try
            {
                lighterPlaceOrderInfo.Nonce = GetNextNonce();
                var signedTx = _lighterAuthManager.CreateOrder(lighterPlaceOrderInfo, true);
                return await this.SendTransaction(signedTx);
            }
            finally
            {
                this._nonceSemaphore.Release();
            }
        }

        /// <summary>
        /// Every order gets its own consecutive nonce before any is signed, and the whole group is
        /// sent as one batch request.
        /// </summary>
        internal async Task<LighterBatchTxResponse> PlaceGroupedOrders(List<LighterPlaceOrderInfo> lighterPlaceOrderInfos)
        {
            await this._nonceSemaphore.WaitAsync();
            try
            {
                List<LighterSignedTx> signedTxs = new List<LighterSignedTx>();
                lighterPlaceOrderInfos.ForEach(x => x.Nonce = GetNextNonce());
                // CreateOrder's second argument is true for single sends in PlaceOrder and false
                // for these batched ones.
                lighterPlaceOrderInfos.ForEach(x => signedTxs.Add(_lighterAuthManager.CreateOrder(x, false)));
                return await this.SendBatchTransaction(signedTxs);
            }
            finally
            {
                this._nonceSemaphore.Release();
            }
        }

        /// <summary>
        /// Same lock, nonce, sign and send pattern as PlaceOrder, for an amend.
        /// </summary>
        internal async Task<LighterTxResponse> AmendOrder(LighterAmendOrderInfo lighterAmendOrderInfo)
        {
            await this._nonceSemaphore.WaitAsync();
            try
            {
                lighterAmendOrderInfo.Nonce = GetNextNonce();
                var signedTx = _lighterAuthManager.AmendOrder(lighterAmendOrderInfo);
                return await this.SendTransaction(signedTx);
            }
            finally
            {
                this._nonceSemaphore.Release();
            }
        }

        /// <summary>
        /// Same pattern as PlaceOrder, for a single cancel.
        /// </summary>
        internal async Task<LighterTxResponse> CancelOrder(LighterOrderInfo lighterOrderInfo)
        {
            await this._nonceSemaphore.WaitAsync();
            try
            {
                lighterOrderInfo.Nonce = GetNextNonce();
                var signedTx = _lighterAuthManager.CreateCancelOrder(lighterOrderInfo, true);
                return await this.SendTransaction(signedTx);
            }
            finally
            {
                this._nonceSemaphore.Release();
            }
        }

        /// <summary>
        /// Mirrors PlaceGroupedOrders for cancels: consecutive nonces first, then signing, then one
        /// batch request.
        /// </summary>
        internal async Task<LighterBatchTxResponse> CancelGroupedOrders(List<LighterOrderInfo> lighterCancelOrderInfos)
        {
            await this._nonceSemaphore.WaitAsync();
            try
            {
                List<LighterSignedTx> signedTxs = new List<LighterSignedTx>();
                lighterCancelOrderInfos.ForEach(x => x.Nonce = GetNextNonce());
                lighterCancelOrderInfos.ForEach(x => signedTxs.Add(_lighterAuthManager.CreateCancelOrder(x, false)));
                return await this.SendBatchTransaction(signedTxs);
            }
            finally
            {
                this._nonceSemaphore.Release();
            }
        }

        /// <summary>
        /// Posts one signed transaction as tx_type and tx_info, charged to the topics chosen for
        /// its type. Unless the response message says the volume quota was not used, the server's
        /// VolumeQuotaRemaining replaces the local VolumeQuota figure, so later sends are throttled
        /// against the real remaining quota.
        /// </summary>
        private async Task<LighterTxResponse> SendTransaction(LighterSignedTx signedTx)
        {
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.POST,
                EndPoint = "/api/v1/sendTx"
            };
            qp.Parameters.Add("tx_type", signedTx.TxType);
            qp.Parameters.Add("tx_info", signedTx.TxInfo);
            // A single-item list, so exactly one topic is charged, at weight 1.
            qp.RateLimitTopicsAndWeight = GetSendTxRateLimitTopicAndWeights(new List<LighterTxType> { (LighterTxType)signedTx.TxType });
            qp.PerformAuthentication = true;

            QueryResponseBase<LighterTxResponse> qrb = await this._mainNetRequestor.Query<LighterTxResponse>(qp);
            if (!qrb.Result.Message.Contains("didn't use volume quota"))
            {
                await this._syncContext.UpdateRateLimits(
                [
                    new RateLimitAvailable(((ApiKeyDTO)Requestor.Key).UniqueId, this._mainNetRequestor.HttpRequestorId, "VolumeQuota", qrb.Result.VolumeQuotaRemaining)
                ]);
            }
            return qrb.Result;
        }

        /// <summary>
        /// Sends several signed transactions in one request as JSON-array strings. Example: two
        /// transactions of types 14 and 15 give tx_types "[14,15]", and a TxInfo of {"a":1} becomes
        /// "{\"a\":1}" inside tx_infos. The summed weights of all types are charged, and an empty
        /// list throws from Aggregate before anything is sent.
        /// </summary>
        private async Task<LighterBatchTxResponse> SendBatchTransaction(List<LighterSignedTx> signedTxs)
        {
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.POST,
                EndPoint = "/api/v1/sendTxBatch"
            };
            qp.Parameters.Add("tx_types", "[" + signedTxs.Select(x => x.TxType.ToString()).Aggregate((x, y) => x + "," + y) + "]");
            // Each TxInfo is wrapped in quotes with its inner quotes escaped, so the element is a
            // JSON string rather than a nested object.
            qp.Parameters.Add("tx_infos", "[" + signedTxs.Select(x => "\"" + x.TxInfo.Replace("\"", "\\\"") + "\"").Aggregate((x, y) => x + "," + y) + "]");
            // The batch goes out with the multipart form-data header, unlike the single send.
            qp.Headers.Add(LighterExplorerHttpRequestor.MultipartFormDataHeader);
            qp.RateLimitTopicsAndWeight = GetSendTxRateLimitTopicAndWeights(signedTxs.Select(x => (LighterTxType)x.TxType));
            qp.PerformAuthentication = true;

            QueryResponseBase<LighterBatchTxResponse> qrb = await this._mainNetRequestor.Query<LighterBatchTxResponse>(qp);
            if (!qrb.Result.Message.Contains("didn't use volume quota"))
            {
                await this._syncContext.UpdateRateLimits(
                [
                    new RateLimitAvailable(((ApiKeyDTO)Requestor.Key).UniqueId, this._mainNetRequestor.HttpRequestorId, "VolumeQuota", qrb.Result.VolumeQuotaRemaining)
                ]);
            }
            return qrb.Result;
        }

        /// <summary>
        /// Turns transaction types into topic weights: one entry per topic, weighted by how many
        /// transactions map to it. Example: two CreateOrders and one Transfer on a Standard account
        /// give TxDefault weight 2 and TxL2Transfer weight 1; on Premium the two orders go to
        /// VolumeQuota instead. Unknown types are logged and charge nothing.
        /// </summary>
        private List<RateLimitTopicAndWeight> GetSendTxRateLimitTopicAndWeights(IEnumerable<LighterTxType> txTypes)
        {
            Dictionary<string, RateLimitTopicAndWeight> keyPairs = new Dictionary<string, RateLimitTopicAndWeight>();
            foreach (var txType in txTypes)
            {
                switch (txType)
                {
                    case LighterTxType.Withdraw:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxL2Withdraw");
                        break;
                    case LighterTxType.CreateSubAccount:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxL2CreateSubAccount");
                        break;
                    case LighterTxType.CreatePublicPool:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxL2CreatePublicPool");
                        break;
                    case LighterTxType.UpdateLeverage:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxL2UpdateLeverage");
                        break;
                    case LighterTxType.ChangePubKey:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxL2ChangePubKey");
                        break;
                    case LighterTxType.Transfer:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxL2Transfer");
                        break;
                    case LighterTxType.MintShares:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxL2MintShares");
                        break;
                    case LighterTxType.UpdatePublicPool:
                    case LighterTxType.BurnShares:
                    case LighterTxType.UpdateMargin:
                    case LighterTxType.L1BurnShares:
                        AddToRateLimitTopicAndWeight(keyPairs, "TxDefault");
                        break;
                    case LighterTxType.CreateOrder:
                    case LighterTxType.CancelOrder:
                    case LighterTxType.CancelAllOrders:
                    case LighterTxType.ModifyOrder:
                    case LighterTxType.CreateGroupedOrders:
                        //Based on conversations with LighterTeam, all premium accounts use volume quota for create
                        // and cancel order. Other accounts consume the default topic.
                        if (this._lighterAccountTier == LighterAccountTier.Premium)
                        {
                            AddToRateLimitTopicAndWeight(keyPairs, "VolumeQuota");
                        }
                        else
                        {
                            AddToRateLimitTopicAndWeight(keyPairs, "TxDefault");
                        }
                        break;
                    default:
                        this.Logger.Warn($"Unexpected LighterTxType {txType} on Exchange {((ApiKeyDTO)this.Requestor.Key).ExchangeName}. Could not set rate rate limit topic and weights for this transaction.");
                        break;
                }

                // Adds a topic at weight 1, or raises the weight of the existing entry by one; new
                // entries are marked Shared.
                void AddToRateLimitTopicAndWeight(Dictionary<string, RateLimitTopicAndWeight> keyPairs, string topic)
                {
                    if (keyPairs.TryGetValue(topic, out var val))
                    {
                        val.Weight++;
                    }
                    else
                    {
                        RateLimitTopicAndWeight rateLimitTopicAndWeight = new RateLimitTopicAndWeight
                        {
                            Topic = topic,
                            Weight = 1,
                            Shared = true
                        };
                        keyPairs.Add(topic, rateLimitTopicAndWeight);
                    }
                }
            }  
            return keyPairs.Values.ToList();
        }

        /// <summary>
        /// Same lock, nonce, sign and send pattern as PlaceOrder, for a margin and leverage update.
        /// </summary>
        internal async Task<LighterTxResponse> AdjustAccountInstrumentMarginModeAndLeverage(LighterUpdateMarginAndLeverage lighterUpdateMarginAndLeverage)
        {
            await this._nonceSemaphore.WaitAsync();
            try
            {
                lighterUpdateMarginAndLeverage.Nonce = GetNextNonce();
                var signedTx = _lighterAuthManager.CreateUpdateMarginAndLeverage(lighterUpdateMarginAndLeverage);
                return await this.SendTransaction(signedTx);
            }
            finally
            {
                this._nonceSemaphore.Release();
            }
        }

        /// <summary>
        /// Same pattern as PlaceOrder, for a transfer.
        /// </summary>
        internal async Task<LighterTxResponse> Transfer(LighterTransfer lighterTransfer)
        {
            await this._nonceSemaphore.WaitAsync();
            try
            {
                lighterTransfer.Nonce = GetNextNonce();
                var signedTx = _lighterAuthManager.CreateTransfer(lighterTransfer);
                return await this.SendTransaction(signedTx);
            }
            finally
            {
                this._nonceSemaphore.Release();
            }
        }

        /// <summary>
        /// Returns the larger of the current time in milliseconds and the last nonce plus one, so
        /// nonces rise strictly even within one millisecond or if the clock steps back. Example:
        /// last 5000 with clock 4000 gives 5001; last 5000 with clock 9000 gives 9000. It does no
        /// locking of its own; the transaction methods call it while holding _nonceSemaphore.
        /// </summary>
        private long GetNextNonce()
        {
            long currentTimeMS = TimeUtils.MillisecondsFromDateTimeUTC(SWDateTime.UTCNow);
            this._nonce = Math.Max(currentTimeMS, this._nonce + 1);
            // The new value is stored before this check, and passing the ceiling throws rather
            // than handing out a nonce the server would reject.
            if (this._nonce > _maxLighterSkipNonceValue) throw new Exception("Api key has exceeded the range of valid nonces. Please create a new api key.");
            return this._nonce;
        }

        /// <summary>
        /// Asks the server for this key's next nonce; it needs _apiKeyIndex, so Init calls it after
        /// the key lookup.
        /// </summary>
        private async Task<LighterNextNonce> GetNextLighterNonce()
        {
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/nextNonce"
            };
            qp.Parameters.Add("account_index", AccountIndex);
            qp.Parameters.Add("api_key_index", this._apiKeyIndex);

            QueryResponseBase<LighterNextNonce> qrb = await this._mainNetRequestor.Query<LighterNextNonce>(qp);
            return qrb.Result;
        }

        /// <summary>
        /// Authenticated snapshot of the account's active orders, returned as the server lists
        /// them.
        /// </summary>
        internal async Task<List<LighterUserOrder>> GetOpenOrders()
        {
            string authToken = await this._lighterAuthManager.AuthTokenProvider.RequestAuthToken();
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/accountActiveOrders"
            };
            qp.Parameters.Add("account_index", AccountIndex);
            qp.Headers.Add("authorization", authToken);
            qp.PerformAuthentication = true;

            QueryResponseBase<LighterUserOrdersRestResponse> qrb = await this._mainNetRequestor.Query<LighterUserOrdersRestResponse>(qp);
            return qrb.Result.Orders;
        }

        /// <summary>
        /// Searches inactive orders from fromTimeUTC to now, 100 per page, following NextCursor
        /// until orderId is found or the cursor is empty, and returns null when nothing matches.
        /// The auth token and filters are reused on every page; only the cursor parameter is
        /// replaced.
        /// </summary>
        internal async Task<LighterUserOrder?> TryFindInactiveOrder(DateTime fromTimeUTC, string orderId)
        {
            LighterUserOrder? find = null;
            string authToken = await this._lighterAuthManager.AuthTokenProvider.RequestAuthToken();
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/accountInactiveOrders"
            };
            qp.Parameters.Add("account_index", AccountIndex);
            qp.Parameters.Add("limit", 100);
            // The time range is sent as whole seconds in the form "from-to".
            qp.Parameters.Add("between_timestamps", $"{TimeUtils.SecondsFromDateTimeUTC(fromTimeUTC)}-{TimeUtils.SecondsFromDateTimeUTC(SWDateTime.UTCNow)}");
            qp.Headers.Add("authorization", authToken);
            qp.PerformAuthentication = true;

            QueryResponseBase<LighterUserOrdersRestResponse> qrb = await this._mainNetRequestor.Query<LighterUserOrdersRestResponse>(qp);
            // The null check inside the predicate skips null entries in the page.
            find = qrb.Result.Orders.FirstOrDefault(x => x?.OrderId == orderId, null);
            if(find != null)
            {
                return find;
            }
            while (!string.IsNullOrEmpty(qrb.Result.NextCursor))
            {
                qp.Parameters.AddOrOverride("cursor", qrb.Result.NextCursor);
                qrb = await this._mainNetRequestor.Query<LighterUserOrdersRestResponse>(qp);
                find = qrb.Result.Orders.FirstOrDefault(x => x?.OrderId == orderId, null);
                if (find != null)
                {
                    return find;
                }
            }
            return find;
        }

        /// <summary>
        /// Pages through trades newest first, 100 per page. It stops once a page's last, oldest
        /// trade is older than fromTimeUTC, the cursor runs out, or nothing has come back. Pages
        /// can overshoot the start time, so the final filter drops older trades. Example: from 1000
        /// ms, page one ends at 1500 so another page is fetched; page two ends at 800, so the loop
        /// stops and trades before 1000 are removed.
        /// </summary>
        internal async Task<List<LighterUserTrade>> GetTrades(DateTime fromTimeUTC)
        {
            long fromTimeMS = TimeUtils.MillisecondsFromDateTimeUTC(fromTimeUTC);
            string authToken = await this._lighterAuthManager.AuthTokenProvider.RequestAuthToken();
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/trades"
            };
            qp.Parameters.Add("account_index", AccountIndex);
            qp.Parameters.Add("sort_by", "timestamp");
            qp.Parameters.Add("limit", 100);
            qp.Parameters.Add("sort_dir", "desc");
            qp.Headers.Add("authorization", authToken);
            qp.PerformAuthentication = true;

            QueryResponseBase<LighterTradesRestResponse> qrb = await this._mainNetRequestor.Query<LighterTradesRestResponse>(qp);
            // Later pages are appended to this first page's list.
            List<LighterUserTrade> userTrades = qrb.Result.Trades;
            while (!string.IsNullOrEmpty(qrb.Result.NextCursor) && userTrades.Count > 0)
            {
                if (userTrades[userTrades.Count - 1].Timestamp < fromTimeMS)
                {
                    break;
                }
                qp.Parameters.AddOrOverride("cursor", qrb.Result.NextCursor);
                qrb = await this._mainNetRequestor.Query<LighterTradesRestResponse>(qp);
                userTrades.AddRange(qrb.Result.Trades);
            }
            return userTrades.Where(x => x.Timestamp >= fromTimeMS).ToList();
        }

        /// <summary>
        /// REST counterpart of TryGetPlaceOrderFeedback: fetches the transaction by hash and
        /// decodes its event info the same way HandleTxUpdate does. Returns (null, null) when the
        /// event info does not deserialize.
        /// </summary>
        internal async Task<(string orderId, LighterOrderPlacementFeedback placementFeedback)> GetOrderIdAndOrderFeedbackRest(string hash)
        {
            LighterAccountTx lighterAccountTx = await GetTxFromHash(hash);
            
            LighterOrderExecutionEventInfo orderExecutionInfo = SWSerializer.Deserialize<LighterOrderExecutionEventInfo>(lighterAccountTx.EventInfo);
            if (orderExecutionInfo == null)
            {
                await this.Logger.LogWarningMessageOnce($"{this.Bob.ExchangeName} deserialized an LighterOrderExecutionEventInfo to null. Please ask a developer to follow up on this: {lighterAccountTx.EventInfo}");
                return (null, null);
            }

            return GetOrderIdAndOrderPlacementFeedbackFromOrderExecutionEventInfo(orderExecutionInfo);
        }

        /// <summary>
        /// Returns null when the event info does not deserialize, an empty string when the amend
        /// had no AppError, and otherwise the error message; these are the same values the
        /// websocket path stores.
        /// </summary>
        internal async Task<string?> GetModifyOrderErrorRest(string hash)
        {
            LighterAccountTx lighterAccountTx = await GetTxFromHash(hash);

            LighterModifyOrderEventInfo modifyOrderEventInfo = SWSerializer.Deserialize<LighterModifyOrderEventInfo>(lighterAccountTx.EventInfo);
            if(modifyOrderEventInfo == null)
            {
                await this.Logger.LogWarningMessageOnce($"{this.Bob.ExchangeName} deserialized an LighterModifyOrderEventInfo to null. Please ask a developer to follow up on this: {lighterAccountTx.EventInfo}");
                return null;
            }

            if (!string.IsNullOrEmpty(modifyOrderEventInfo.AppError))
            {
                var error = SWSerializer.Deserialize<LighterError>(modifyOrderEventInfo.AppError);
                return error?.Message ?? modifyOrderEventInfo.AppError;
            }
            return string.Empty;
        }

        /// <summary>
        /// Returns the same null, empty or message values as GetModifyOrderErrorRest, read from a
        /// cancel transaction.
        /// </summary>
        internal async Task<string> GetCancelOrderErrorRest(string hash)
        {
            LighterAccountTx lighterAccountTx = await GetTxFromHash(hash);

            LighterCancelOrderEventInfo cancelOrderEventInfo = SWSerializer.Deserialize<LighterCancelOrderEventInfo>(lighterAccountTx.EventInfo);
            if (cancelOrderEventInfo == null)
            {
                await this.Logger.LogWarningMessageOnce($"{this.Bob.ExchangeName} deserialized an LighterCancelOrderEventInfo to null. Please ask a developer to follow up on this: {lighterAccountTx.EventInfo}");
                return null;
            }
            else
            {
                if (!string.IsNullOrEmpty(cancelOrderEventInfo.AppError))
                {
                    var error = SWSerializer.Deserialize<LighterError>(cancelOrderEventInfo.AppError);
                    return error?.Message ?? cancelOrderEventInfo.AppError;
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Authenticated lookup of one transaction by hash, shared by the three Get…Rest methods.
        /// </summary>
        private async Task<LighterAccountTx> GetTxFromHash(string hash)
        {
            string authToken = await this._lighterAuthManager.AuthTokenProvider.RequestAuthToken();
            QueryParameters qp = new QueryParameters
            {
                Method = MITEVEX.Models.EngineModels.HttpMethod.GET,
                EndPoint = "/api/v1/tx"
            };
            qp.Parameters.Add("by", "hash");
            qp.Parameters.Add("value", hash);
            qp.Headers.Add("authorization", authToken);
            qp.PerformAuthentication = true;

            QueryResponseBase<LighterAccountTx> qrb = await this._mainNetRequestor.Query<LighterAccountTx>(qp);
            return qrb.Result;
        }

        /// <summary>
        /// Reads the result cached from account_tx. (null, null) means no CreateOrder with this
        /// hash from this key has arrived yet. A failed placement returns a null id with non-null
        /// feedback.
        /// </summary>
        internal (string orderId, LighterOrderPlacementFeedback placementFeedback) TryGetPlaceOrderFeedback(string txHash)
        {
            if (this._accountOrderHashToOrderId.TryGetValue(txHash, out var val))
            {
                return val;
            }
            else
            {
                return (null, null);
            }
        }

        /// <summary>
        /// Null means the amend has not been seen yet; an empty string means it completed without
        /// error.
        /// </summary>
        internal string? TryGetAmendOrderFeedback(string txHash)
        {
            if (this._accountAmendOrderHashToErrorMessage.TryGetValue(txHash, out var val))
            {
                return val;
            }
            return null;
        }

        /// <summary>
        /// Null means the cancel has not been seen yet; an empty string means it completed without
        /// error.
        /// </summary>
        internal string? TryGetCancelOrderFeedback(string txHash)
        {
            if (this._accountCancelOrderHashToErrorMessage.TryGetValue(txHash, out var val))
            {
                return val;
            }
            return null;
        }

        /// <summary>
        /// Maps effective staked LIT to MainNetSendTxTopic requests per minute through thresholds,
        /// each lower bound inclusive. Example: null or 500 gives 4000, 2500 gives 5000, exactly
        /// 3000 gives 6000, and 500000 or more gives 72000.
        /// </summary>
        private int GetTxRequestsPerMinFromStakedLIT(decimal? stakedLIT)
        {
            //https://apidocs.lighter.xyz/docs/volume-quota-program#premium-account-levels
            const int level1Lit = 1000;
            const int level2Lit = 3000;
            const int level3Lit = 10000;
            const int level4Lit = 30000;
            const int level5Lit = 100000;
            const int level6Lit = 300000;
            const int level7Lit = 500000;

            if (stakedLIT == null || stakedLIT < level1Lit) return 4000;
            if (stakedLIT < level2Lit) return 5000;
            if (stakedLIT < level3Lit) return 6000;
            if (stakedLIT < level4Lit) return 7000;
            if (stakedLIT < level5Lit) return 8000;
            if (stakedLIT < level6Lit) return 12000;
            if (stakedLIT < level7Lit) return 24000;
            return 72000;
        }

        /// <summary>
        /// Matches the lower-case names exactly; any other value, null included, is treated as
        /// Standard.
        /// </summary>
        private LighterAccountTier GetLighterAccountTier(string userTierName)
        {
            switch (userTierName) { 
                case "premium":
                    return LighterAccountTier.Premium;
                case "plus":
                    return LighterAccountTier.Plus;
                case "standard":
                    return LighterAccountTier.Standard;
                default:
                    return LighterAccountTier.Standard;
            }
        }

        /// <summary>
        /// Builds placement feedback from a CreateOrder event. An AppError returns a null order id
        /// together with the parsed error. Otherwise the maker order is checked first, then the
        /// taker, for the side this account owns; that side's OrderIndex becomes the id and its
        /// status becomes the feedback status.
        /// </summary>
        private (string orderId, LighterOrderPlacementFeedback placementFeedback) GetOrderIdAndOrderPlacementFeedbackFromOrderExecutionEventInfo(LighterOrderExecutionEventInfo placeOrderEventInfo)
        {
            LighterOrderPlacementFeedback placementFeedback = new LighterOrderPlacementFeedback();
            if (!string.IsNullOrEmpty(placeOrderEventInfo.AppError))
            {
                placementFeedback.Error = SWSerializer.Deserialize<LighterError>(placeOrderEventInfo.AppError);
                return (null, placementFeedback);
            }

            long? orderId = null;
            // If the account owns both sides, the maker side wins because it is checked first.
            if (placeOrderEventInfo.MakerOrder.OwnerAccountId == AccountIndex)
            {
                orderId = placeOrderEventInfo.MakerOrder.OrderIndex;
                placementFeedback.Status = placeOrderEventInfo.MakerOrder.Status;
            }
            else if (placeOrderEventInfo.TakerOrder.OwnerAccountId == AccountIndex)
            {
                orderId = placeOrderEventInfo.TakerOrder.OrderIndex;
                placementFeedback.Status = placeOrderEventInfo.TakerOrder.Status;
            }
            else
            {
                // When neither side matches, orderId stays null, and ToString on an empty long?
                // gives an empty string rather than null.
                this.Logger.LogWarningMessageOnce($"LighterOrderExecutionEventInfo OwnerAccountIds did not match user account index.");
            }
            return (orderId.ToString(), placementFeedback);
        }

        /// <summary>
        /// Revokes the integrator approval by signing an approval for IntegratorAccountIndex with
        /// every max fee and ApprovalExpiry set to zero.
        /// </summary>
        internal async Task RevokeIntegrator()
        {
            //https://apidocs.lighter.xyz/docs/use-execute-builder-codes

            LighterApproveIntegrator approveIntegrator = new LighterApproveIntegrator
            {
                IntegratorIndex = IntegratorAccountIndex,
                MaxPerpsTakerFee = 0,
                MaxPerpsMakerFee = 0,
                MaxSpotTakerFee = 0,
                MaxSpotMakerFee = 0,
                ApprovalExpiry = 0,
                ApiKeyIndex = this._apiKeyIndex,
                AccountIndex = this.AccountIndex
            };
            // Draws the next nonce just as the transaction methods do.
            approveIntegrator.Nonce = GetNextNonce();
            LighterSignedTx tx = _lighterAuthManager.CreateSignApproveIntegrator(approveIntegrator);
            // A plus sign in form-encoded data is read as a space, so it is escaped as %2B before
            // sending.
            tx.TxInfo = tx.TxInfo.Replace("+", "%2B");
            //https://apidocs.lighter.xyz/docs/websocket-reference#private-methods-tx
            //https://apidocs.lighter.xyz/reference/sendtxform
            await this.SendTransaction(tx);
        }

        /// <summary>
        /// Disposes the tier-check timer and clears the field, so a tick still in progress does not
        /// re-arm it; then disposes the base.
        /// </summary>
        public override void Dispose()
        {
            _rateLimitUpdateTimer?.Dispose();
            _rateLimitUpdateTimer = null;
            base.Dispose();
        }
    }
}
