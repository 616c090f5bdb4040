/*
 * Authenticated UPbit websocket for the account's own assets and orders. Authentication is sent as
 * an authorization header carrying an HS256-signed JWT, so no separate authentication message is
 * needed. Subscriptions carry no market code, so their ids are just "myAsset" or "myOrder". Pings
 * stay off until SubscribeToPing registers the PING subscription that the base class refreshes on
 * status replies.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.Exchanges.Sockets;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.UPbit
{
    public class UPbitPrivateBosSocket : UPbitBosSocketBase
    {
        private bool _pingEnabled = false; //UPbit private doesn't seem to need this

        /// <summary>
        /// A null interval turns pings off; once _pingEnabled is set, pings go out every 10
        /// seconds.
        /// </summary>
        protected override TimeSpan? PingInterval => _pingEnabled ? TimeSpan.FromSeconds(10) : null;
        protected override BosSocketRequestBase CreatePingRequest()
        {
            return new UPbitPingSocketRequest(BosSocketRequestType.Ping);
        }
        public override string WsUrlLive { get { return "wss://api.upbit.com/websocket/v1/private"; } }
        /// <summary>
        /// Uses the id "PING", which HandleBaseSocketMessageMessage refreshes on each status reply
        /// and the LIST_SUBSCRIPTIONS reconciliation never deactivates.
        /// </summary>
        private BosSocketSubscriptionBase pingSub = new BosSocketSubscriptionBase() { SubscriptionId = "PING", IsPrivate = false, SubscribeRequest = new UPbitPingSocketRequest(BosSocketRequestType.Subscribe)  }; //no unsubscribes or pings please

        public UPbitPrivateBosSocket(ApiKey key, ILogger logger,
            Func<UPbitBaseSocketMessage, Task> messageProcessor, IEngineExchangeServicePackage exchangeServicePackage, ISWFunnel sWFunnel) : base(key, logger, messageProcessor,  "UPbit Private WebSocket", "UPbit Private WebSocket", true, exchangeServicePackage, sWFunnel)
        {
            UseSubscriptionsNew_ACTIVE_mechanism = true;

            // The base socket obtains its connection headers through this delegate, so each call
            // signs a new token.
            GetCustomHeaders = GetCustomHeaderItems;
        }

        public Dictionary<string, string> GetCustomHeaderItems()
        {
            return new Dictionary<string, string> { { "authorization", GetAuthToken() } };
        }

        /// <summary>
        /// The subscription is registered before pings are enabled. A second call finds "PING"
        /// already present and throws.
        /// </summary>
        public async Task SubscribeToPing()
        {
            if (!await TryAddSubscription(pingSub.SubscriptionId, pingSub))
            {
                await WriteToSocketLog("Subscribe - " + pingSub.SubscriptionId + " - could not be added twice");
                throw new Exception("We tried to add the same subscription twice. This doesn't make sense");
            }

            _pingEnabled = true;
        }

        protected override Task<BosSocketRequestBase> GetAuthenticationRequest()
        {
            throw new NotImplementedException("UPbit Authentication happens in headers");
        }

        protected override bool NeedsAuthentication()
        {
            return false;
        }

        /// <summary>
        /// Codes are null, so the subscription id is just "myAsset"; the same holds for "myOrder"
        /// below.
        /// </summary>
        internal async Task SubscribeToMyAssets(SWSubscribeType subscribeType)
        {
            var sub = new UPbitWebSocketSubscriptionItem()
            {
                Codes = null,
                Type = "myAsset",
                IsOnlyRealtime = null,
                IsOnlySnapshot = null
            };

            await PerformActualSubscription(subscribeType, sub);
        }

        internal async Task SubscribeToMyOrders(SWSubscribeType subscribeType)
        {
            var sub = new UPbitWebSocketSubscriptionItem()
            {
                Codes = null,
                Type = "myOrder",
                IsOnlyRealtime = null,
                IsOnlySnapshot = null
            };

            await PerformActualSubscription(subscribeType, sub);
        }

        #region Auth
        /// <summary>
        /// The payload holds the access key, a fresh lower-case GUID nonce on every call so no two
        /// tokens repeat, and the hash algorithm name. It is signed HS256 with the bytes of
        /// Key.Secret under Encoding.Default and returned with a "Bearer " prefix.
        /// </summary>
        private string GetAuthToken()
        {
            var payload = new JwtPayload
            {
                { "access_key", Key.Id },
                { "nonce", Guid.NewGuid().ToString().ToLower() },
                { "query_hash_alg", "SHA512" }
            };

            var token = new JwtSecurityToken(new JwtHeader(new Microsoft.IdentityModel.Tokens.SigningCredentials(new Microsoft.IdentityModel.Tokens.SymmetricSecurityKey(Encoding.Default.GetBytes(Key.Secret)), "HS256")), payload);
            var jwtToken = new JwtSecurityTokenHandler().WriteToken(token);
            return $"Bearer {jwtToken}";
        }

        #endregion
    }
}
