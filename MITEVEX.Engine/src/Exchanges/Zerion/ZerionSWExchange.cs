/*
 * Turns a wallet holdings snapshot from the private exchange into the engine's balance records;
 * this wallet only reports holdings and places no orders. When a stream-snapshot subscription to
 * balance deltas arrives before balances are loaded, it registers OnHoldingsUpdate with the
 * private exchange while holding the shared balances semaphore. Each snapshot builds a new keyed
 * dictionary from fungible positions and NFTs, leaving out any item that fails parsing. It then
 * replaces the stored balances, reports the removed ones and notifies listeners. Static helpers
 * classify position types, parse amounts, pick USD values and choose NFT media.
 */
using System.Globalization;
using System.IO;
using MITEVEX.Engine.Models;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;
using MITEVEX.Engine.ServicePackages;

namespace MITEVEX.Engine.Exchanges.Zerion;

public class ZerionSWExchange : SWExchangeBase
{
    /// <summary>
    /// The explicit cast throws InvalidCastException if the base holds a different private exchange
    /// type.
    /// </summary>
    private ZerionPrivateExchange ZerionPrivateExchange => (ZerionPrivateExchange)PrivateExchange;

    public ZerionSWExchange(
        PrivateExchangeBase privateExchangeBase,
        ExchangeServicePackage exchangeServicePackage,
        SubWay subWay,
        ClassificationHelper classificationHelper,
        SWFunnel swFunnel)
        : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, swFunnel)
    {
    }

    protected override async Task Init_Internal()
    {
        await Init_Internal_Common();
        SetupSlowChangingTimer();
    }

    public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds()
    {
        return [ExchangeInstrumentKind.Spot, ExchangeInstrumentKind.Staking, ExchangeInstrumentKind.RewardResult,
            ExchangeInstrumentKind.CollateralDebtPosition, ExchangeInstrumentKind.Lending,
            ExchangeInstrumentKind.NonFungibleToken];
    }

    protected override Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
    {
        // Any order placement that reaches this override fails with NotSupportedException.
        throw new NotSupportedException("A Zerion wallet places no orders.");
    }

    public override async Task SubscribeToBalanceDeltas(SWSubscribeType subscribeType, Func<SWBalanceNotification, Task> callback, bool includeSnapshot = false)
    {
        await base.SubscribeToBalanceDeltas(subscribeType, callback, includeSnapshot);

        // The loaded check and the subscribe call run under the shared balances semaphore. The
        // flag is set only after OnHoldingsUpdate has processed a snapshot, so calls after that
        // skip re-subscribing.
        await _balancesSubscriptionSemaphore.WaitAsync();
        try
        {
            if (subscribeType == SWSubscribeType.StreamSnapshot && !_swExchangeInfo.BalancesLoaded)
            {
                await ZerionPrivateExchange.SubscribeToHoldings(SWSubscribeType.StreamSnapshot,
                    OnHoldingsUpdate);
            }
        }
        finally
        {
            _balancesSubscriptionSemaphore.Release();
        }
    }

    /// <summary>
    /// Rebuilds the full balance set from one snapshot, so a holding missing from the snapshot
    /// counts as removed.
    /// </summary>
    private async Task OnHoldingsUpdate(ZerionHoldingsSnapshot snapshot)
    {
        SWConcDictionary<string, SWBalance> balances = new();

        foreach (ZerionPosition position in snapshot.Positions)
        {
            // Each item has its own try block, so a malformed item is logged and left out while
            // the rest of the snapshot still applies. If that item was stored earlier, it is
            // reported as removed.
            try
            {
                // The prefix keeps position and NFT ids apart, for example "positions|abc" and
                // "nft_positions|abc".
                string balanceKey = "positions|" + Required(position.Id, "position id", position.Id);
                string symbol = Required(position.Attributes.FungibleInfo.Symbol, "fungible symbol", position.Id);
                ExchangeInstrumentKind instrumentKind = GetPositionInstrumentKind(position);
                decimal quantity = NormalizePositionValue(instrumentKind,
                    ParseDecimal(position.Attributes.Quantity.Numeric, "quantity", position.Id));
                SWBalance balance = GetNewSWBalance(balanceKey);
                balance.ExchangeInstrumentKind = instrumentKind;
                balance.Tag = position;
                balance.Network = Required(position.Relationships.Chain.Data.Id, "chain id", position.Id);
                balance.Protocol = GetProtocol(position);
                SetBaseCurrencyOnSWBalance(balance, symbol);
                balance.SWDisplayBaseCurrency = symbol;
                balance.BaseCurrency_WalletBalance = quantity;
                // Only spot holdings report an available amount; every other kind leaves it null.
                balance.BaseCurrency_Available = instrumentKind == ExchangeInstrumentKind.Spot ? quantity : null;
                balance.BaseCurrency_NAV = quantity;
                // Uses the reported value, or price times the already-signed quantity, then forces
                // loans negative. A loan with value 250 becomes -250. A loan with no value, price
                // 2 and quantity -100 gives -200.
                balance.USD_NAV = NormalizePositionValue(instrumentKind,
                    GetUsdValue(position.Attributes.Value, position.Attributes.Price, quantity));

                // On a duplicate key the first entry is kept and the later one is dropped, with a
                // one-time warning.
                if (!balances.TryAdd(balanceKey, balance))
                {
                    await Logger.LogWarningMessageOnce($"Zerion balance error: duplicate holding '{balanceKey}'.");
                }
            }
            catch (Exception exception)
            {
                await Logger.Error(exception, nameof(OnHoldingsUpdate));
            }
        }

        foreach (ZerionNftPosition nft in snapshot.Nfts)
        {
            try
            {
                string balanceKey = "nft_positions|" + Required(nft.Id, "NFT position id", nft.Id);
                string tokenId = Required(nft.Attributes.NftInfo.TokenId, "NFT token id", nft.Id);
                // Name fallbacks chain: with no name, no collection name and token id "7", both
                // the base currency and the display name become "7".
                string nftName = string.IsNullOrWhiteSpace(nft.Attributes.NftInfo.Name)
                    ? tokenId
                    : nft.Attributes.NftInfo.Name;
                string collectionName = string.IsNullOrWhiteSpace(nft.Attributes.CollectionInfo.Name)
                    ? nftName
                    : nft.Attributes.CollectionInfo.Name;
                decimal amount = ParseDecimal(nft.Attributes.Amount, "NFT amount", nft.Id);
                SWBalance balance = GetNewSWBalance(balanceKey);
                balance.ExchangeInstrumentKind = ExchangeInstrumentKind.NonFungibleToken;
                balance.Tag = nft;
                balance.Network = Required(nft.Relationships.Chain.Data.Id, "chain id", nft.Id);
                balance.TokenId = tokenId;
                balance.BaseCurrency = nftName;
                balance.Classification = CoinClassification.NFT;
                balance.SWDisplayBaseCurrency = collectionName;
                // The image prefers the detail media and falls back to the preview, while the
                // preview field uses only the preview; each falls back to empty strings when no
                // media is usable.
                ZerionMedia imageMedia = GetNftImageMedia(nft);
                ZerionMedia previewMedia = GetNftPreviewMedia(nft);
                balance.NftImageUrl = imageMedia?.Url ?? "";
                balance.NftImageContentType = imageMedia?.ContentType ?? "";
                balance.NftPreviewUrl = previewMedia?.Url ?? "";
                balance.NftPreviewContentType = previewMedia?.ContentType ?? "";
                balance.BaseCurrency_WalletBalance = amount;
                balance.BaseCurrency_NAV = amount;
                // NFT USD values are not sign-normalized because NFTs are never classified as
                // loans.
                balance.USD_NAV = GetUsdValue(nft.Attributes.Value, nft.Attributes.Price, amount);

                if (!balances.TryAdd(balanceKey, balance))
                {
                    await Logger.LogWarningMessageOnce($"Zerion balance error: duplicate holding '{balanceKey}'.");
                }
            }
            catch (Exception exception)
            {
                await Logger.Error(exception, nameof(OnHoldingsUpdate));
            }
        }

        // The removed list is taken from the stored balances before they are replaced.
        List<SWBalance> removedBalances = UpdateBalancesAndGetRemoved(_balances, balances);

        // The first processed snapshot marks positions, orders and fills as loaded together with
        // balances, and raises a single info-changed notice.
        if (!_swExchangeInfo.BalancesLoaded)
        {
            _swExchangeInfo.BalancesLoaded = true;
            _swExchangeInfo.PositionsLoaded = true;
            _swExchangeInfo.OrdersLoaded = true;
            _swExchangeInfo.FillsLoaded = true;
            await NotifySWExchangeInfoChanged();
        }

        // The removal notice goes out before the change notice, and the change notice is sent
        // after every snapshot, even one that changed nothing.
        if (removedBalances.Count > 0)
        {
            await NotifyBalancesRemoved(removedBalances);
        }

        await NotifyBalancesChanged();
    }

    internal static List<SWBalance> UpdateBalancesAndGetRemoved(
        SWConcDictionary<string, SWBalance> existingBalances,
        SWConcDictionary<string, SWBalance> replacementBalances)
    {
        // Removed means the key is stored now but is absent from the replacement set; the
        // replacement is then passed to UpdateToOnly.
        List<SWBalance> removedBalances = existingBalances
            .Where(balance => !replacementBalances.ContainsKey(balance.Key))
            .Select(balance => balance.Value)
            .ToList();
        existingBalances.UpdateToOnly(replacementBalances);
        return removedBalances;
    }

    internal static decimal ParseDecimal(string value, string fieldName, string resourceId)
    {
        // Uses invariant culture with Float styles, so "-0.25" and "1.5e3" (1500) parse. Thousands
        // separators are not allowed, so "1,000" fails, and null fails too; failures throw
        // InvalidDataException, which the caller's per-item catch handles.
        if (decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal result))
        {
            return result;
        }

        throw new InvalidDataException($"Zerion returned an invalid {fieldName} for resource '{resourceId}'.");
    }

    internal static decimal? GetUsdValue(decimal? value, decimal? price, decimal quantity)
    {
        // A reported value wins even when it is 0. Otherwise price 3 with quantity 4 gives 12, and
        // a null price gives null.
        if (value.HasValue)
        {
            return value;
        }

        return price * quantity;
    }

    internal static ExchangeInstrumentKind GetPositionInstrumentKind(ZerionPosition position)
    {
        // The type is trimmed and lower-cased, so " Staked " maps to Staking. An unknown non-empty
        // type falls to Lending. An empty type becomes Lending only when a protocol or dapp is
        // present, and Spot otherwise.
        string positionType = position.Attributes.PositionType?.Trim().ToLowerInvariant() ?? "";

        return positionType switch
        {
            "wallet" => ExchangeInstrumentKind.Spot,
            "staked" => ExchangeInstrumentKind.Staking,
            "reward" => ExchangeInstrumentKind.RewardResult,
            "loan" => ExchangeInstrumentKind.CollateralDebtPosition,
            "locked" or "deposit" or "investment" => ExchangeInstrumentKind.Lending,
            _ when !string.IsNullOrEmpty(positionType) ||
                !string.IsNullOrWhiteSpace(position.Attributes.Protocol) ||
                position.Relationships.Dapp != null => ExchangeInstrumentKind.Lending,
            _ => ExchangeInstrumentKind.Spot
        };
    }

    internal static decimal NormalizePositionValue(
        ExchangeInstrumentKind instrumentKind,
        decimal value)
    {
        // Loans are forced negative whatever sign arrives: both 5 and -5 become -5. Other kinds
        // pass through unchanged.
        return instrumentKind == ExchangeInstrumentKind.CollateralDebtPosition
            ? -Math.Abs(value)
            : value;
    }

    internal static decimal? NormalizePositionValue(
        ExchangeInstrumentKind instrumentKind,
        decimal? value)
    {
        // A null value stays null instead of becoming 0.
        return value == null
            ? null
            : NormalizePositionValue(instrumentKind, value.Value);
    }

    internal static ZerionMedia GetNftImageMedia(ZerionNftPosition nft)
    {
        ZerionMedia detail = nft.Attributes.NftInfo.Content.Detail;
        if (IsImageMedia(detail))
        {
            return detail;
        }

        ZerionMedia preview = nft.Attributes.NftInfo.Content.Preview;
        return IsImageMedia(preview) ? preview : null;
    }

    internal static ZerionMedia GetNftPreviewMedia(ZerionNftPosition nft)
    {
        ZerionMedia preview = nft.Attributes.NftInfo.Content.Preview;
        return IsImageMedia(preview) ? preview : null;
    }

    private static bool IsImageMedia(ZerionMedia media)
    {
        // Media counts only when it has a URL and its content type is empty or starts with
        // "image/" in any case, so "video/mp4" is rejected.
        return media != null && !string.IsNullOrWhiteSpace(media.Url) &&
            (string.IsNullOrWhiteSpace(media.ContentType) ||
             media.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase));
    }

    private static string GetProtocol(ZerionPosition position)
    {
        // The fallback order is the protocol attribute, then the application metadata name, then
        // the dapp id, then an empty string.
        if (!string.IsNullOrWhiteSpace(position.Attributes.Protocol))
        {
            return position.Attributes.Protocol;
        }

        if (!string.IsNullOrWhiteSpace(position.Attributes.ApplicationMetadata?.Name))
        {
            return position.Attributes.ApplicationMetadata.Name;
        }

        return position.Relationships.Dapp?.Data.Id ?? "";
    }

    private static string Required(string value, string fieldName, string resourceId)
    {
        // Rejects null, empty and whitespace-only values by throwing InvalidDataException, which
        // drops the item in OnHoldingsUpdate.
        if (!string.IsNullOrWhiteSpace(value))
        {
            return value;
        }

        throw new InvalidDataException($"Zerion did not return a {fieldName} for resource '{resourceId}'.");
    }
}
