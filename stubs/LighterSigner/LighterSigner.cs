// Stand-in for the Lighter.Signer library, which MITEVEX.Engine's Lighter adapter calls to sign
// its L2 transactions and auth tokens. The library (Lighter's Schnorr signatures over its own
// curve) is not served, so this one signs the same transactions with the key's secret as an
// HMAC-SHA256 over the SHA-256 of each transaction's fields: a signed transaction carries the
// fields, the nonce, the expiry, the hash and the signature as Lighter's tx_info JSON. Only the
// members the adapter calls are here.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Lighter.Signer.Transactions;

namespace Lighter.Signer
{
    public class LighterSigner
    {
        private const byte TxTransfer = 12, TxCreateOrder = 14, TxCancelOrder = 15, TxModifyOrder = 17, TxUpdateLeverage = 20, TxApproveIntegrator = 45;
        private static readonly TimeSpan _transactionLifetime = TimeSpan.FromMinutes(10);

        private readonly byte[] _secret;
        private readonly long _accountIndex;
        private readonly byte _apiKeyIndex;
        private readonly uint _chainId;
        private readonly TimeProvider _timeProvider;

        public LighterSigner(string keySecret, long accountIndex, byte apiKeyIndex, uint chainId, TimeProvider timeProvider)
        {
            _secret = Encoding.UTF8.GetBytes(keySecret);
            _accountIndex = accountIndex;
            _apiKeyIndex = apiKeyIndex;
            _chainId = chainId;
            _timeProvider = timeProvider;
        }

        /// <summary>
        /// "deadline:account:key index:signature", the deadline in Unix seconds.
        /// </summary>
        public string CreateAuthToken(DateTimeOffset deadline)
        {
            string message = $"{deadline.ToUnixTimeSeconds()}:{_accountIndex}:{_apiKeyIndex}";
            return message + ":" + Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(message))).ToLowerInvariant();
        }

        public SignedTransaction SignCreateOrder(OrderRequest order, long nonce, L2TxAttributes attributes) => Sign(TxCreateOrder, new Dictionary<string, object?>
        {
            ["MarketIndex"] = order.MarketIndex, ["ClientOrderIndex"] = order.ClientOrderIndex, ["BaseAmount"] = order.BaseAmount, ["Price"] = order.Price,
            ["IsAsk"] = order.IsAsk ? 1 : 0, ["Type"] = order.OrderType, ["TimeInForce"] = order.TimeInForce, ["ReduceOnly"] = order.ReduceOnly ? 1 : 0,
            ["TriggerPrice"] = order.TriggerPrice, ["OrderExpiry"] = order.OrderExpiry,
        }, nonce, attributes);

        public SignedTransaction SignModifyOrder(ModifyOrderRequest order, long nonce, L2TxAttributes attributes) => Sign(TxModifyOrder, new Dictionary<string, object?>
        {
            ["MarketIndex"] = order.MarketIndex, ["Index"] = order.OrderIndex, ["BaseAmount"] = order.BaseAmount, ["Price"] = order.Price, ["TriggerPrice"] = order.TriggerPrice,
        }, nonce, attributes);

        public SignedTransaction SignCancelOrder(long marketIndex, long orderIndex, long nonce, L2TxAttributes attributes)
            => Sign(TxCancelOrder, new Dictionary<string, object?> { ["MarketIndex"] = marketIndex, ["Index"] = orderIndex }, nonce, attributes);

        public SignedTransaction SignUpdateLeverage(long marketIndex, ushort initialMarginFraction, byte marginMode, long nonce, L2TxAttributes attributes)
            => Sign(TxUpdateLeverage, new Dictionary<string, object?> { ["MarketIndex"] = marketIndex, ["InitialMarginFraction"] = initialMarginFraction, ["MarginMode"] = marginMode }, nonce, attributes);

        public SignedTransaction SignTransfer(TransferRequest transfer, long nonce, L2TxAttributes attributes) => Sign(TxTransfer, new Dictionary<string, object?>
        {
            ["ToAccountIndex"] = transfer.ToAccountIndex, ["AssetIndex"] = transfer.AssetIndex, ["FromRouteType"] = transfer.FromRouteType, ["ToRouteType"] = transfer.ToRouteType,
            ["Amount"] = transfer.Amount, ["USDCFee"] = transfer.UsdcFee, ["Memo"] = transfer.Memo,
        }, nonce, attributes);

        /// <summary>
        /// The approval also needs the L1 wallet's own signature, over the body returned with it.
        /// </summary>
        public SignedTransaction SignApproveIntegrator(ApproveIntegratorRequest request, long nonce, L2TxAttributes attributes)
        {
            var signed = Sign(TxApproveIntegrator, new Dictionary<string, object?>
            {
                ["IntegratorIndex"] = request.IntegratorIndex, ["MaxPerpsTakerFee"] = request.MaxPerpsTakerFee, ["MaxPerpsMakerFee"] = request.MaxPerpsMakerFee,
                ["MaxSpotTakerFee"] = request.MaxSpotTakerFee, ["MaxSpotMakerFee"] = request.MaxSpotMakerFee, ["ApprovalExpiry"] = request.ApprovalExpiry,
            }, nonce, attributes);
            signed.L1SignatureBody = $"Approve integrator {request.IntegratorIndex} for account {_accountIndex}\nnonce: {nonce}\nexpiry: {request.ApprovalExpiry}\nhash: {signed.TransactionHash}";
            return signed;
        }

        private SignedTransaction Sign(byte type, Dictionary<string, object?> fields, long nonce, L2TxAttributes attributes)
        {
            var info = new Dictionary<string, object?> { ["AccountIndex"] = _accountIndex, ["ApiKeyIndex"] = _apiKeyIndex };
            foreach (var (key, value) in fields) info[key] = value;
            if (attributes.IntegratorAccountIndex != 0)
            {
                info["IntegratorAccountIndex"] = attributes.IntegratorAccountIndex;
                info["IntegratorMakerFee"] = attributes.IntegratorMakerFee;
                info["IntegratorTakerFee"] = attributes.IntegratorTakerFee;
            }
            if (attributes.SkipNonce != null) info["SkipNonce"] = attributes.SkipNonce;
            info["ExpiredAt"] = _timeProvider.GetUtcNow().Add(_transactionLifetime).ToUnixTimeMilliseconds();
            info["Nonce"] = nonce;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes($"{_chainId}:{type}:" + JsonSerializer.Serialize(info)));
            info["Sig"] = Convert.ToBase64String(HMACSHA256.HashData(_secret, hash));
            return new SignedTransaction { TransactionType = type, TransactionInfo = JsonSerializer.Serialize(info), TransactionHash = Convert.ToHexString(hash).ToLowerInvariant() };
        }
    }
}

namespace Lighter.Signer.Transactions
{
    public class L2TxAttributes
    {
        public int? SkipNonce { get; set; }
        public long IntegratorAccountIndex { get; set; }
        public uint IntegratorMakerFee { get; set; }
        public uint IntegratorTakerFee { get; set; }
    }

    public class SignedTransaction
    {
        public byte TransactionType { get; set; }
        public string TransactionInfo { get; set; } = "";
        public string TransactionHash { get; set; } = "";
        public string? L1SignatureBody { get; set; }
    }

    public record OrderRequest(long MarketIndex, long ClientOrderIndex, long BaseAmount, uint Price, bool IsAsk, byte OrderType, byte TimeInForce, bool ReduceOnly, uint TriggerPrice, long OrderExpiry);

    public record ModifyOrderRequest(long MarketIndex, long OrderIndex, long BaseAmount, uint Price, uint TriggerPrice);

    public record ApproveIntegratorRequest(long IntegratorIndex, uint MaxPerpsTakerFee, uint MaxPerpsMakerFee, uint MaxSpotTakerFee, uint MaxSpotMakerFee, long ApprovalExpiry);

    public record TransferRequest(long ToAccountIndex, short AssetIndex, byte FromRouteType, byte ToRouteType, long Amount, long UsdcFee, string Memo);
}
