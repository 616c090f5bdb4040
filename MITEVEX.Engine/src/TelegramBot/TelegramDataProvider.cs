/*
 * Reads exchanges, balances, positions, orders and exposures from the engine's interfaces and
 * reshapes most of them into the flat Telegram models the bot shows. The funnel returns a sequence
 * of update batches, and each getter flattens the AddedOrUpdated items of all batches into a
 * single list. Fields are then copied across one to one, with only a few display fields computed
 * along the way. The class holds no state, so its methods can be called in any order.
 */
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot;

public static class TelegramDataProvider
{
    public static List<ISWExchange> GetLoadedExchanges(ISubWay subWay)
    {
        return subWay.GetLoadedSWExchanges();
    }

    /// <summary>
    /// Falls back to "Not signed in" when there is no signed-in user or the user's Name is null.
    /// </summary>
    internal static string GetIxnorenUserName(ICredentialsManager credentialsManager)
    {
        return credentialsManager.SignedInUser?.Name ?? "Not signed in";
    }

    internal static List<TelegramBalance> GetBalances(ISWFunnel sWFunnel)
    {
        // Only the AddedOrUpdated items are kept, in batch order, with no de-duplication. An item
        // present in two batches therefore appears twice in the result.
        List<SWBalanceDTO> balances = sWFunnel.GetBalances()
           .SelectMany(b => b.AddedOrUpdated)
           .ToList();

        List<TelegramBalance> telegramBalances = new();

        foreach (var balance in balances)
        {
            TelegramBalance telBal = new();
            telBal.ExchangeInstrumentKind = balance.ExchangeInstrumentKind;
            telBal.ExchangeName = balance.ExchangeName;
            telBal.ExchangeSite = balance.ExchangeSite;
            telBal.AccountName = balance.AccountName;
            telBal.ApiKeyUniqueId = balance.ApiKeyUniqueId;
            telBal.BaseCurrency = balance.BaseCurrency;
            telBal.BaseCurrency_NAV = balance.BaseCurrency_NAV;
            telBal.UserCurrency_NAV = balance.UserCurrency_NAV;
            telBal.CoinGeckoSymbol = balance.CoinGeckoSymbol;
            telBal.Network = balance.Network;
            // Prefers the CoinGecko symbol for display: with CoinGeckoSymbol "ABC" and
            // BaseCurrency "XYZ" it shows "ABC", and a null or empty CoinGeckoSymbol falls back to
            // "XYZ".
            telBal.BaseCurrencyToDisplay = !string.IsNullOrEmpty(telBal.CoinGeckoSymbol)
                          ? telBal.CoinGeckoSymbol
                          : telBal.BaseCurrency;

            // Stores the instrument kind's ToString text, so templates can print it without
            // knowing its type.
            telBal.ExchangeInstrumentKindToDisplay = telBal.ExchangeInstrumentKind.ToString();

            telegramBalances.Add(telBal);
        }

        return telegramBalances;
    }

    internal static List<TelegramPosition> GetPositions(ISWFunnel sWFunnel)
    {
        // Extract positions
        var swPositions = sWFunnel.GetPositions()
            .SelectMany(p => p.AddedOrUpdated)
            .ToList();

        var telegramPositions = new List<TelegramPosition>();

        foreach (var swPos in swPositions)
        {
            // SymbolDisplay is the only computed field here and comes from
            // TelegramInstrumentFormatter. Every other field, including ApiKeyUniqueId and
            // UniqueId, is copied unchanged from the source position.
            var position = new TelegramPosition
            {
                ExchangeSite = swPos.ExchangeSite,
                ExchangeName = swPos.ExchangeName,
                SymbolExchange = swPos.SymbolExchange,
                SymbolSW = swPos.SymbolSW,
                SymbolDisplay = TelegramInstrumentFormatter.Format(swPos),
                QuoteCurrency = swPos.QuoteCurrency,
                QuantityExchange = swPos.QuantityExchange,
                QuantityExchangeUnit = swPos.QuantityExchangeUnit,
                EntryQuantityInCurrentUserCurrency = swPos.EntryQuantityInCurrentUserCurrency,
                EntryPriceQuoteCurrency = swPos.EntryPriceQuoteCurrency,
                MarkPriceQuoteCurrency = swPos.MarkPriceQuoteCurrency,
                LiquidationPercentageFromMark = swPos.LiquidationPercentageFromMark,
                UnrealisedPnLUserCurrency = swPos.UnrealisedPnLUserCurrency,
                AbsoluteLiquidationPercentageFromMark = swPos.AbsoluteLiquidationPercentageFromMark,
                AbsoluteEntryQuantityInCurrentUserCurrency = swPos.AbsoluteEntryQuantityInCurrentUserCurrency,
                PositionSide = swPos.PositionSide,
                MarginMode = swPos.MarginMode,
                Leverage = swPos.Leverage,
                ApiKeyUniqueId = swPos.ApiKeyUniqueId,
                UniqueId = swPos.UniqueId
            };

            telegramPositions.Add(position);
        }

        return telegramPositions;
    }

    internal static List<TelegramOrder> GetOrders(ISWFunnel sWFunnel)
    {
        // Flattened the same way as balances and positions, so repeated items across batches are
        // kept as repeats.
        var swOrders = sWFunnel.GetOrders()
            .SelectMany(o => o.AddedOrUpdated)
            .ToList();

        var telegramOrders = new List<TelegramOrder>();

        foreach (var swOrder in swOrders)
        {
            // The source's Id lands in OrderId and SymbolDisplay is formatted. All other fields
            // are copied under the same name.
            var order = new TelegramOrder
            {
                ExchangeName = swOrder.ExchangeName,
                ExchangeSite = swOrder.ExchangeSite,
                SymbolExchange = swOrder.SymbolExchange,
                SymbolSW = swOrder.SymbolSW,
                SymbolDisplay = TelegramInstrumentFormatter.Format(swOrder),
                QuoteCurrency = swOrder.QuoteCurrency,
                QuantityExchange = swOrder.QuantityExchange,
                QuantityExchangeUnit = swOrder.QuantityExchangeUnit,
                Price = swOrder.Price,
                FilledQuantity = swOrder.FilledQuantity,
                BuySell = swOrder.BuySell,
                IsActive = swOrder.IsActive,
                ExecutionAlgoOrder = swOrder.ExecutionAlgoOrder,
                OrderType = swOrder.OrderType,
                OrderSide = swOrder.OrderSide,
                ApiKeyUniqueId = swOrder.ApiKeyUniqueId,
                OrderId = swOrder.Id,
                OrderCreationSource = swOrder.OrderCreationSource
            };

            telegramOrders.Add(order);
        }

        return telegramOrders;
    }

    /// <summary>
    /// Unlike the other getters, exposures are passed through as the funnel's own DTO list, with no
    /// flattening or copying.
    /// </summary>
    internal static List<SWExposureDTO> GetExposures(ISWFunnel sWFunnel)
    {
        return sWFunnel.GetExposures();
    }
}
