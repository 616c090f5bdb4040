/*
 * Part of the Bybit exchange class, with two account helpers. ApplyPositionSymbolInfo reads
 * per-symbol position records and writes the position mode and leverage onto the matching account
 * instruments, logging and skipping anything it cannot match. GetSubAccountAvailableBalance asks
 * for a sub-account's transferable balance in one currency. It returns zero for an unknown
 * sub-account, an unmapped account type or an exchange error.
 */
using MITEVEX.Engine.Exchanges.Bybit.Response;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    /// <summary>
    /// Bybit implementation of SWExchange
    /// </summary>
    public partial class BybitSWExchange : SWExchangeBase
    {
        private async Task ApplyPositionSymbolInfo(
            string category,
            List<Bybit_Position_Symbol_Info> items
        )
        {
            // Any category other than exactly "linear" is treated as inverse perpetual.
            ExchangeInstrumentKind kind =
                category == "linear"
                    ? ExchangeInstrumentKind.LinearFuturesPerpetual
                    : ExchangeInstrumentKind.InverseFuturesPerpetual;
            // Records with no symbol are reported once and then excluded by the filter below.
            List<Bybit_Position_Symbol_Info> badItems = items
                .Where(x => string.IsNullOrEmpty(x.Symbol))
                .ToList();
            if (badItems.Count > 0)
            {
                await Logger.LogWarningMessageOnce(
                    $"Bybit returned {badItems.Count} position symbol info record(s) without a symbol for category {category}.",
                    badItems
                );
            }

            IEnumerable<Bybit_Position_Symbol_Info> itemsWithSymbol = items.Where(x =>
                !string.IsNullOrEmpty(x.Symbol)
            );
            // Grouping ignores case, so "BTCUSDT" and "btcusdt" merge. The group key, and thus the
            // looked-up symbol, takes the casing of the first record.
            foreach (
                IGrouping<string, Bybit_Position_Symbol_Info> symbolItems in itemsWithSymbol.GroupBy(
                    x => x.Symbol,
                    StringComparer.OrdinalIgnoreCase
                )
            )
            {
                // Hedge mode is chosen if any record has index 1 or 2, even if a one-way index 0
                // record is also present.
                bool isHedgeMode = symbolItems.Any(x => x.PositionIndex == 1 || x.PositionIndex == 2);
                if (isHedgeMode && symbolItems.Any(x => x.PositionIndex == 0))
                {
                    await Logger.LogWarningMessageOnce(
                        $"Bybit returned both one-way and hedge-mode positionIdx values from position symbol info for {category} symbol {symbolItems.Key}. Hedge mode will be used.",
                        symbolItems.ToList()
                    );
                }

                if (
                    symbolItems.GroupBy(x => x.PositionIndex).Any(x => x.Count() > 1)
                )
                {
                    await Logger.LogWarningMessageOnce(
                        $"Bybit returned duplicate positionIdx values from position symbol info for {category} symbol {symbolItems.Key}. The first value for the selected side will be used.",
                        symbolItems.ToList()
                    );
                }

                Bybit_Position_Symbol_Info buyItem = symbolItems.FirstOrDefault(x =>
                    x.PositionIndex == 1
                );
                Bybit_Position_Symbol_Info sellItem = symbolItems.FirstOrDefault(x =>
                    x.PositionIndex == 2
                );
                // In hedge mode the buy side (1) is used unless its Leverage is null or it is
                // missing, in which case the sell side (2) is used; if both give null the result
                // is the buy record. For example, buy with leverage 10 and sell with 5 gives 10,
                // and buy with null leverage and sell with 5 gives 5. In one-way mode the first
                // index 0 record is used.
                Bybit_Position_Symbol_Info oneWayItem = isHedgeMode
                    ? (buyItem?.Leverage == null ? sellItem : null) ?? buyItem
                    : symbolItems.FirstOrDefault(x => x.PositionIndex == 0);
                // A symbol with no usable record, such as one with only unknown indexes, is
                // skipped silently.
                if (oneWayItem == null)
                {
                    continue;
                }

                UniqueExchangeSymbol ues = new(symbolItems.Key, kind);
                if (!GetAccountInstrumentFromUniqueExchangeSymbolInternal(
                        ues,
                        out AccountInstrument? ai
                    ))
                {
                    await Logger.LogWarningMessageOnce(
                        $"Unable to look up AccountInstrument from Bybit position symbol info for {category} symbol {symbolItems.Key}.",
                        symbolItems.ToList()
                    );
                    continue;
                }

                // Cross and isolated leverage are both set to the one chosen value, even when the
                // sides differ.
                ai.PositionMode = isHedgeMode ? PositionMode.Hedged : PositionMode.OneWay;
                ai.CrossMarginLeverage = oneWayItem.Leverage;
                ai.IsolatedMarginLeverage = oneWayItem.Leverage;
            }
        }

        private async Task<decimal?> GetSubAccountAvailableBalance(
            string subAccountName,
            ExchangeInstrumentKind? kind,
            string currency
        )
        {
            try
            {
                // Each early exit returns zero, so callers cannot tell a missing sub-account or
                // account type from an empty balance.
                if (!_subAccounts.TryGetValue(subAccountName, out SWSubAccount? swSubAccount))
                {
                    return 0;
                }

                if (kind == null)
                {
                    return 0;
                }

                if (!_accountConfig.TryGetMainAccountType(kind.Value, out Bybit_AccountType accountType))
                {
                    return 0;
                }

                Bybit_FundingBalance_Result result = await _bybitPrivateExchange.QueryAccountCoinsBalance(
                    swSubAccount.AccountId,
                    accountType.ToString(),
                    currency
                );
                // Only the first balance entry is read. An empty result, a missing list or a null
                // TransferBalance all give zero.
                return result.Result?.Balances.FirstOrDefault()?.TransferBalance ?? 0;
            }
            catch (ExchangeException ex)
            {
                string message =
                    $"Error getting {currency} available balance for subaccount {subAccountName} on {PrivateExchange.ExchangeName}. Available balance will be shown as zero.";
                message += " Error Message: " + ex.ExchangeError.ExchangeErrorMessage;
                await Logger.LogWarningMessageOnce(
                    message,
                    default
                );
                return 0;
            }
        }
    }
}
