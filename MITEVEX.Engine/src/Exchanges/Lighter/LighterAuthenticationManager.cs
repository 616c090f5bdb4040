/*
 * Turns order, cancel, amend, leverage, integrator-approval and transfer requests into signed
 * Lighter transactions, and hands out a cached auth token. LighterAuthenticationManager owns one
 * LighterSigner and shares it with its LighterAuthTokenProvider. Init must run first: it builds
 * the signer client and copies the key and account indexes into the provider, whose
 * RequestAuthToken throws until then. Each Create method unpacks a request DTO into the signer's
 * parameter list, mostly adding the manager's own indexes, and most then percent-encode plus signs
 * in the returned transaction info. The request DTOs share a nonce and a SkipNonce flag through a
 * common base class.
 */
using MITEVEX.Core.Utilities;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    /// <summary>
    /// Keeps one auth token and issues a new one only when none exists or the cached one is about
    /// to expire; the public fields below are filled in by LighterAuthenticationManager.Init.
    /// </summary>
    internal class LighterAuthTokenProvider
    {
        /// <summary>
        /// Admits one caller at a time, so concurrent requests cannot each sign a fresh token; a
        /// second caller waits and then reuses the token the first one stored.
        /// </summary>
        private SemaphoreSlim _authTokenSemahpore = new SemaphoreSlim(1);
        private LighterSigner _signer;
        private LighterAuthToken _authToken;
        /// <summary>
        /// The token lifetime asked of the signer is 8 hours minus this many minutes.
        /// </summary>
        private const int _authCreationTimeBufferMins = 10;
        /// <summary>
        /// A cached token counts as expired this many minutes before its real expiry, so it is
        /// renewed early.
        /// </summary>
        private const int _authTokenxpiryTimeBufferMins = 30;

        internal long AccountIndex;
        internal short ApiKeyIndex;
        internal bool Initialized;

        internal LighterAuthTokenProvider(LighterSigner signer)
        {
            _signer = signer;
        }

        /// <summary>
        /// Returns the cached token string, creating a new one under the lock if none exists or
        /// IsExpired reports true. Throws if Initialized is still false; the finally block releases
        /// the lock on that path too.
        /// </summary>
        internal async Task<string> RequestAuthToken()
        {
            await _authTokenSemahpore.WaitAsync();
            try
            {
                if(!Initialized)
                    throw new Exception("Lighter Auth Token requested before LighterAuthTokenProvider was initialized.");

                if (_authToken == null || _authToken.IsExpired())
                {
                    // Example: at 12:00 UTC the deadline becomes 19:50 UTC.
                    DateTime deadline = Time.SWDateTime.UTCNow.AddHours(8).AddMinutes(-_authCreationTimeBufferMins);
                    // Rewraps the ticks as UTC-kind so that the DateTimeOffset the signer builds
                    // from it gets a zero offset instead of being treated as local time.
                    deadline = new DateTime(deadline.Ticks, DateTimeKind.Utc);
                    string auth = _signer.CreateAuthToken(deadline, ApiKeyIndex, AccountIndex);
                    // Parses the signed string back into its four fields so that later calls can
                    // check its expiry.
                    _authToken = new LighterAuthToken(auth, _authTokenxpiryTimeBufferMins);

                }

                return _authToken.ToString();
            }
            finally
            {
                _authTokenSemahpore.Release();
            }
        }

        /// <summary>
        /// Parsed form of a token string laid out as expiry:account:apiKey:hash.
        /// </summary>
        private class LighterAuthToken
        {
            int _expiryTimeBufferMins; // Expire token X minutes early, account for time drift and other processing delays.

            public long Expirey { get; }
            public long AccountIndex { get; }
            public short ApiKeyIndex { get; }
            public string Hash { get; }

            internal LighterAuthToken(string authString, int expiryTimeBufferMins = 0)
            {
                // Requires exactly three colons, which means four fields. A first, second or third
                // field that is not a number then fails in long.Parse or short.Parse.
                if(authString.Count(x => x == ':') != 3)
                    throw new Exception("Unexpected format for Lighter Auth Token.");

                var split = authString.Split(":");
                Expirey = long.Parse(split[0]);
                AccountIndex = long.Parse(split[1]);
                ApiKeyIndex = short.Parse(split[2]);
                Hash = split[3];
                _expiryTimeBufferMins = expiryTimeBufferMins;
            }

            /// <summary>
            /// Rebuilds the same colon layout that the constructor parsed.
            /// </summary>
            public override string ToString() => $"{Expirey}:{AccountIndex}:{ApiKeyIndex}:{Hash}";

            /// <summary>
            /// Compares the expiry, in seconds, with now plus the buffer. With a 30 minute buffer,
            /// a token expiring at 14:00 counts as expired from 13:30 on.
            /// </summary>
            internal bool IsExpired() => Expirey < TimeUtils.SecondsFromDateTimeUTC(Time.SWDateTime.UTCNow.AddMinutes(_expiryTimeBufferMins));
        }
    }

    /// <summary>
    /// Front end over LighterSigner for building signed transactions; the single signer instance is
    /// also used by AuthTokenProvider for tokens.
    /// </summary>
    internal class LighterAuthenticationManager
    {
        private LighterSigner _signer;

        internal long _accountIndex { get; private set; }
        internal short _apiKeyIndex { get; private set; }
        internal LighterAuthTokenProvider AuthTokenProvider { get; set; }

        internal LighterAuthenticationManager()
        {
            _signer = new LighterSigner();
            AuthTokenProvider = new LighterAuthTokenProvider(_signer);
        }

        /// <summary>
        /// Must run before any signing or token request, because the library signer wrapped by
        /// _signer stays null until CreateClient runs. Initialized is set after the indexes it
        /// guards.
        /// </summary>
        internal void Init(string url, string keySecret, int chainId, short apiKeyIndex, long accountIndex)
        {
            _apiKeyIndex = apiKeyIndex;
            _accountIndex = accountIndex;

            _signer.CreateClient(url, keySecret, chainId, _apiKeyIndex, _accountIndex);

            AuthTokenProvider.ApiKeyIndex = _apiKeyIndex;
            AuthTokenProvider.AccountIndex = _accountIndex;
            AuthTokenProvider.Initialized = true;
        }

        /// <summary>
        /// With updateEncoding set to false, the caller gets TxInfo exactly as signed, with any
        /// plus signs left raw.
        /// </summary>
        internal LighterSignedTx CreateOrder(LighterPlaceOrderInfo lPOI, bool updateEncoding = true)
        {
            LighterSignedTx signedTx = _signer.SignCreateOrder(lPOI.MarketIndex, lPOI.ClientOrderIndex, lPOI.BaseAmount, lPOI.Price, lPOI.IsAsk, lPOI.OrderType, lPOI.TimeInForce, lPOI.ReduceOnly, lPOI.TriggerPrice, lPOI.OrderExpiry, lPOI.IntegratorAccountIndex, lPOI.IntegratorFeeInHundredthsOfBps, lPOI.IntegratorFeeInHundredthsOfBps, lPOI.SkipNonce, lPOI.Nonce, _apiKeyIndex, _accountIndex);

            if(updateEncoding)
                UpdateTxInfoEncoding(signedTx);

            return signedTx;
        }

        internal LighterSignedTx AmendOrder(LighterAmendOrderInfo lAOI)
        {
            LighterSignedTx signedTx = _signer.SignModifyOrder(lAOI.MarketIndex, lAOI.orderIndex, lAOI.BaseAmount, lAOI.Price, lAOI.TriggerPrice, lAOI.IntegratorAccountIndex, lAOI.IntegratorFeeInHundredthsOfBps, lAOI.IntegratorFeeInHundredthsOfBps, lAOI.SkipNonce, lAOI.Nonce, _apiKeyIndex, _accountIndex);

            UpdateTxInfoEncoding(signedTx);

            return signedTx;
        }

        internal LighterSignedTx CreateCancelOrder(LighterOrderInfo lOI, bool updateEncoding = true)
        {
            LighterSignedTx signedTx = _signer.SignCancelOrder(lOI.MarketIndex, lOI.OrderIndex, lOI.SkipNonce, lOI.Nonce, _apiKeyIndex, _accountIndex);

            if(updateEncoding)
                UpdateTxInfoEncoding(signedTx);

            return signedTx;
        }

        internal LighterSignedTx CreateUpdateMarginAndLeverage(LighterUpdateMarginAndLeverage lUML)
        {
            LighterSignedTx signedTx = _signer.SignUpdateLeverage(lUML.MarketIndex, lUML.InitialMarginFraction, lUML.MarginMode, lUML.SkipNonce, lUML.Nonce, _apiKeyIndex, _accountIndex);

            UpdateTxInfoEncoding(signedTx);

            return signedTx;
        }
        /// <summary>
        /// Unlike the other builders, this one signs with the request's own ApiKeyIndex and
        /// AccountIndex rather than the manager's, and it leaves TxInfo unencoded.
        /// </summary>
        internal LighterSignedTx CreateSignApproveIntegrator(LighterApproveIntegrator lAI)
        {
            LighterSignedTx signedTx = _signer.SignApproveIntegrator(lAI.IntegratorIndex, lAI.MaxPerpsTakerFee, lAI.MaxPerpsMakerFee, lAI.MaxSpotTakerFee, lAI.MaxSpotMakerFee, lAI.ApprovalExpiry, lAI.SkipNonce, lAI.Nonce, lAI.ApiKeyIndex, lAI.AccountIndex);

            return signedTx;
        }

        internal LighterSignedTx CreateTransfer(LighterTransfer lT)
        {
            // Every transfer is signed with a zero fee and a memo made of 0x followed by 64 zero
            // characters.
            long fee = 0;
            var memo = "0x" + new string('0', 64);
           
            LighterSignedTx signedTx = _signer.SignTransfer(lT.ToAccountIndex, lT.AssetIndex, lT.FromAssetType, lT.ToAssetType, lT.Amount, fee, memo, lT.SkipNonce, lT.Nonce, _apiKeyIndex, _accountIndex);

            UpdateTxInfoEncoding(signedTx);

            return signedTx;
        }

        /// <summary>
        /// Replaces each + with %2B in place, so that the info survives URL or form encoding, where
        /// a raw + would be read as a space.
        /// </summary>
        private void UpdateTxInfoEncoding(LighterSignedTx signedTx)
        {
            signedTx.TxInfo = signedTx.TxInfo.Replace("+", "%2B");
        }
    }

    /// <summary>
    /// Nonce is passed straight to the signer. SkipNonce defaults to true, which the signer turns
    /// into a SkipNonce attribute of 1.
    /// </summary>
    internal abstract class LighterTxRequestInfoBase
    {
        public long Nonce { get; set; }
        public bool SkipNonce { get; set; } = true;
    }

    internal class LighterOrderInfo : LighterTxRequestInfoBase
    {
        public long MarketIndex { get; set; }
        public long OrderIndex { get; set; }
    }
    internal class LighterPlaceOrderInfo : LighterTxRequestInfoBase
    {
        public long MarketIndex { get; set; }
        public long ClientOrderIndex { get; set; }
        public long BaseAmount { get; set; }
        public int Price { get; set; }
        public bool IsAsk { get; set; }
        public int OrderType { get; set; }
        public int TimeInForce { get; set; }
        public bool ReduceOnly { get; set; }
        public int TriggerPrice { get; set; }
        public long OrderExpiry { get; set; }
        public long IntegratorAccountIndex { get; set; }
        public int IntegratorFeeInHundredthsOfBps { get; set; }
    }

    internal class LighterAmendOrderInfo : LighterTxRequestInfoBase
    {
        public long MarketIndex { get; set; }
        public long orderIndex { get; set; }
        public long BaseAmount { get; set; }
        public int Price { get; set; }
        public int TriggerPrice { get; set; }
        public long IntegratorAccountIndex { get; set; }
        public int IntegratorFeeInHundredthsOfBps { get; set; }
    }

    internal class LighterUpdateMarginAndLeverage : LighterTxRequestInfoBase
    {
        public long MarketIndex { get; set; }
        public int InitialMarginFraction { get; set; }
        public int MarginMode { get; set; }
    }

    internal class LighterApproveIntegrator : LighterTxRequestInfoBase
    {
        public long IntegratorIndex { get; set; }
        public int MaxPerpsTakerFee { get; set; }
        public int MaxPerpsMakerFee { get; set; }
        public int MaxSpotTakerFee { get; set; }
        public int MaxSpotMakerFee { get; set; }
        public long ApprovalExpiry { get; set; }
        public int ApiKeyIndex { get; set; }
        public long AccountIndex { get; set; }
    }

    internal class LighterTransfer: LighterTxRequestInfoBase
    {
        public long ToAccountIndex { get; set;}
        public short AssetIndex { get; set;}
        public byte FromAssetType { get; set;}
        public byte ToAssetType { get; set;}
        public long Amount { get; set;}
    }
}
