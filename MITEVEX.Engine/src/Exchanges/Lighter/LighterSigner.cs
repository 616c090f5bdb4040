/*
 * Adapts the Lighter.Signer library to the engine. CreateClient builds the library signer once,
 * and each Sign method maps the engine's int and short arguments onto the library's request types
 * and L2TxAttributes, then copies the result into a LighterSignedTx. The library reads time
 * through a private TimeProvider backed by SWDateTime, so its signatures follow the same clock as
 * the token expiry checks. Every Sign call needs CreateClient to have run first, because the
 * wrapped signer starts out null.
 */
using System;
using Lighter.Signer;
using Lighter.Signer.Transactions;
using MITEVEX.Engine.Time;

namespace MITEVEX.Engine.Exchanges.Lighter
{
    internal class LighterSigner
    {
        /// <summary>
        /// Null until CreateClient runs. The global:: prefix tells the library type apart from this
        /// wrapper class, which has the same name.
        /// </summary>
        private global::Lighter.Signer.LighterSigner _signer;

        internal LighterSigner() { }

        internal void CreateClient(string url, string keySecret, int chainId, short apiKeyIndex, long accountIndex)
        {
            // The key index and chain id are narrowed by cast; in an unchecked context, an index
            // of 300 would become 44 as a byte.
            _signer = new global::Lighter.Signer.LighterSigner(keySecret, accountIndex, (byte)apiKeyIndex, (uint)chainId, new LighterSignerTimeProvider());
        }

        /// <summary>
        /// Wraps the deadline in a DateTimeOffset. A UTC-kind DateTime gives a zero offset, which
        /// is why the caller marks the deadline as UTC.
        /// </summary>
        internal string CreateAuthToken(DateTime deadline, short apiKeyIndex, long accountIndex)
        {
            DateTimeOffset dTO = new DateTimeOffset(deadline);
            string auth = _signer.CreateAuthToken(dTO);
            return auth;
        }

        internal LighterSignedTx SignCreateOrder(long marketIndex, long clientOrderIndex, long baseAmount, int price, bool isAsk, int orderType, int timeInForce, bool reduceOnly, int triggerPrice, long orderExpiry, long integratorAccountIndex, int integratorMakerFee, int integratorTakerFee, bool skipNonce, long nonce, short apiKeyIndex, long accountIndex)
        {
            // Price and trigger price are cast to uint, and order type and time in force to byte,
            // so out-of-range ints wrap rather than throw in an unchecked context.
            OrderRequest orderRequest = new OrderRequest(marketIndex, clientOrderIndex, baseAmount, (uint)price, isAsk, (byte)orderType, (byte)timeInForce, reduceOnly, (uint)triggerPrice, orderExpiry);

            // SkipNonce true maps to 1, and false leaves the attribute null; every Sign method
            // below repeats the same mapping.
            L2TxAttributes l2TxAttributes = new L2TxAttributes()
            {
                SkipNonce = skipNonce == false ? null : 1,
                IntegratorAccountIndex = integratorAccountIndex,
                IntegratorMakerFee = (uint)integratorMakerFee,
                IntegratorTakerFee = (uint)integratorTakerFee,
            };

            SignedTransaction signedTx = _signer.SignCreateOrder(orderRequest, nonce, l2TxAttributes);

            // MessageToSign is left empty for orders.
            return new LighterSignedTx(signedTx.TransactionType, signedTx.TransactionInfo, signedTx.TransactionHash, string.Empty);
        }

        internal LighterSignedTx SignModifyOrder(long marketIndex, long orderIndex, long baseAmount, int price, int triggerPrice, long integratorAccountIndex, int integratorMakerFee, int integratorTakerFee, bool skipNonce, long nonce, short apiKeyIndex, long accountIndex)
        {
            ModifyOrderRequest orderRequest = new ModifyOrderRequest(marketIndex, orderIndex, baseAmount, (uint)price, (uint)triggerPrice);

            L2TxAttributes l2TxAttributes = new L2TxAttributes()
            {
                SkipNonce = skipNonce == false ? null : 1,
                IntegratorAccountIndex = integratorAccountIndex,
                IntegratorMakerFee = (uint)integratorMakerFee,
                IntegratorTakerFee = (uint)integratorTakerFee,
            };

            SignedTransaction signedTx = _signer.SignModifyOrder(orderRequest, nonce, l2TxAttributes);

            return new LighterSignedTx(signedTx.TransactionType, signedTx.TransactionInfo, signedTx.TransactionHash, string.Empty);
        }

        internal LighterSignedTx SignCancelOrder(long marketIndex, long orderIndex, bool skipNonce, long nonce, int apiKeyIndex, long accountIndex)
        {
            L2TxAttributes l2TxAttributes = new L2TxAttributes()
            {
                SkipNonce = skipNonce == false ? null : 1,
            };

            SignedTransaction signedTx = _signer.SignCancelOrder(marketIndex, orderIndex, nonce, l2TxAttributes);

            return new LighterSignedTx(signedTx.TransactionType, signedTx.TransactionInfo, signedTx.TransactionHash, string.Empty);
        }

        internal LighterSignedTx SignUpdateLeverage(long marketIndex, int initialMarginFraction, int marginMode, bool skipNonce, long nonce, int apiKeyIndex, long accountIndex)
        {
            L2TxAttributes l2TxAttributes = new L2TxAttributes()
            {
                SkipNonce = skipNonce == false ? null : 1,
            };

            // The cast to ushort keeps only the low 16 bits of the margin fraction, so in an
            // unchecked context 70000 becomes 4464.
            SignedTransaction signedTx = _signer.SignUpdateLeverage(marketIndex, (ushort)initialMarginFraction, (byte)marginMode, nonce, l2TxAttributes);

            return new LighterSignedTx(signedTx.TransactionType, signedTx.TransactionInfo, signedTx.TransactionHash, string.Empty);
        }

        internal LighterSignedTx SignApproveIntegrator(long integratorIndex, int maxPerpsTakerFee, int maxPerpsMakerFee, int maxSpotTakerFee, int maxSpotMakerFee, long approvalExpiry, bool skipNonce, long nonce, int apiKeyIndex, long accountIndex)
        {
            var request = new ApproveIntegratorRequest(integratorIndex, (uint)maxPerpsTakerFee, (uint)maxPerpsMakerFee, (uint)maxSpotTakerFee, (uint)maxSpotMakerFee, approvalExpiry);

            L2TxAttributes l2TxAttributes = new L2TxAttributes()
            {
                SkipNonce = skipNonce == false ? null : 1,
            };

            SignedTransaction signedTx = _signer.SignApproveIntegrator(request, nonce, l2TxAttributes);

            // Only this method fills MessageToSign, taking the library's L1 signature body, or an
            // empty string when that body is null.
            return new LighterSignedTx(signedTx.TransactionType, signedTx.TransactionInfo, signedTx.TransactionHash, signedTx.L1SignatureBody ?? string.Empty);

        }
        internal LighterSignedTx SignTransfer(long toAccountIndex, short assetIndex, byte fromRouteType, byte toRouteType, long amount, long usdcFee, string memo, bool skipNonce, long nonce, int apiKeyIndex, long accountIndex)
        {
            // The two route-type bytes arrive here from the transfer's FromAssetType and
            // ToAssetType.
            TransferRequest request = new TransferRequest(toAccountIndex, assetIndex, fromRouteType, toRouteType, amount, usdcFee, memo);

            L2TxAttributes l2TxAttributes = new L2TxAttributes()
            {
                SkipNonce = skipNonce == false ? null : 1,
            };

            SignedTransaction signedTx = _signer.SignTransfer(request, nonce, l2TxAttributes);

            return new LighterSignedTx(signedTx.TransactionType, signedTx.TransactionInfo, signedTx.TransactionHash, string.Empty);
        }

        /// <summary>
        /// Gives the library SWDateTime's current ticks labelled as UTC, so the offset it sees is
        /// always zero.
        /// </summary>
        private class LighterSignerTimeProvider : TimeProvider
        {
            public override DateTimeOffset GetUtcNow()
            {
                return new DateTimeOffset(new DateTime(SWDateTime.UTCNow.Ticks, DateTimeKind.Utc));
            }
        }
    }

    /// <summary>
    /// The result handed to callers. TxInfo is settable so that the manager can percent-encode it
    /// after signing.
    /// </summary>
    internal sealed class LighterSignedTx
    {
        public byte TxType { get; }
        public string TxInfo { get; set; }
        public string TxHash { get; }
        public string MessageToSign { get; }

        public LighterSignedTx(byte txType, string txInfo, string txHash, string messageToSign)
        {
            TxType = txType;
            TxInfo = txInfo;
            TxHash = txHash;
            MessageToSign = messageToSign;
        }
    }
}
