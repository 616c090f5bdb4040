/*
 * Builds the text and buttons for the Telegram trade flow, and narrows down the instruments and
 * accounts a user can pick. Minimum-order messages take their limits from the instrument or from
 * the execution algo helper, then try to convert each limit to the user's base currency.
 * Instrument lists come from the session's exchange and are filtered by kind, favourites, currency
 * and a wildcard search. They are then ordered with favourites first, then symbols that have live
 * positions or orders, then by display name. Account helpers keep only loaded exchanges whose
 * exchange name has full-trade permission, and the ticket availability checks reuse that same
 * test.
 */
using MITEVEX.Engine.TelegramBot.Trade;
using MITEVEX.Engine.TelegramBot.UI;
using MITEVEX.Core.Utilities;
using MITEVEX.WebService.Models;
using Telegram.BotAPI.AvailableTypes;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Engine.TelegramBot.Controllers;

public sealed partial class TradeTelegramController : BaseTelegramController
{
    /// <summary>
    /// An unsupported flag gets the no-entry prefix whatever its selection; a supported flag shows
    /// a tick only when selected, and every button posts its value on the "trade/flag" route.
    /// </summary>
    private static InlineKeyboardButton TicketFlagButton(string label, bool selected, bool supported, string value)
        => new((supported ? selected ? "✓ " : string.Empty : "⛔ ") + label) { CallbackData = new CallbackQueryCallbackData("trade/flag", value).ToString() };

    /// <summary>
    /// With no algoName the instrument's own MinQuantity and MinValue are used; otherwise both
    /// limits come from the algo helper. Each limit that is present adds one sentence, and when
    /// neither is present the reply falls back to the greater-than-zero rule.
    /// </summary>
    private async Task<string> GetMinimumOrderRequirementMessageAsync(MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument, MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName? algoName = null)
    {
        var userCurrency = _engineSettingsService.GetUserBaseCurrency();
        var requirements = new List<string>();

        var minimumQuantity = algoName is null ? instrument.MinQuantity : _executionAlgoHelper.GetMinQuantityForAlgoInDefaultQuantityCurrency(algoName.Value, instrument);
        var minimumValue = algoName is null ? instrument.MinValue : _executionAlgoHelper.GetMinValueForAlgoInMinValueCurrency(algoName.Value, instrument);

        if (minimumQuantity.HasValue)
        {
            var quantityCurrency = instrument.GetDefaultQuantityCurrency();
            var userMinimumQuantity = await TryConvertMinimumQuantityToUserCurrencyAsync(instrument, minimumQuantity.Value, userCurrency);
            requirements.Add($"Min quantity is {NumberUtils.ToNiceNumber(minimumQuantity)} {quantityCurrency}{FormatApproximateUserValue(userMinimumQuantity, userCurrency)}.");
        }

        if (minimumValue.HasValue)
        {
            // A null or whitespace MinValueCurrency falls back to the quote currency, so the value
            // limit is always labelled and converted from some currency.
            var quantityCurrency = string.IsNullOrWhiteSpace(instrument.MinValueCurrency) ? instrument.QuoteCurrency : instrument.MinValueCurrency;
            var userMinimumValue = await TryConvertToUserCurrencyAsync(instrument, quantityCurrency, minimumValue.Value, userCurrency);
            requirements.Add($"Min value is {NumberUtils.ToNiceNumber(minimumValue)} {quantityCurrency}{FormatApproximateUserValue(userMinimumValue, userCurrency)}.");
        }

        return requirements.Count == 0 ? "Quantity must be greater than zero." : string.Join(Environment.NewLine, requirements);
    }

    /// <summary>
    /// For contract-sized quantities the contract count is first converted as an amount of the
    /// multiplier currency and then scaled by Multiplier, treated as 1 when null. For example, 2
    /// contracts at rate r give 2r, and with a multiplier of 10 the result is 20r.
    /// </summary>
    private async Task<decimal?> TryConvertMinimumQuantityToUserCurrencyAsync(MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument, decimal minimumQuantity, string userCurrency)
    {
        var quantityCurrency = instrument.DefaultQuantityCurrencyType == MITEVEX.Models.EngineModels.CurrencyType.Contracts ? instrument.GetMultiplierCurrency() : instrument.GetDefaultQuantityCurrency();
        var convertedQuantity = await TryConvertToUserCurrencyAsync(instrument, quantityCurrency, minimumQuantity, userCurrency);
        return convertedQuantity.HasValue && instrument.DefaultQuantityCurrencyType == MITEVEX.Models.EngineModels.CurrencyType.Contracts ? convertedQuantity.Value * (instrument.Multiplier ?? 1) : convertedQuantity;
    }

    /// <summary>
    /// Any exception from the converter is logged and becomes null. The caller then prints the
    /// limit without the approximate part instead of failing the whole message.
    /// </summary>
    private async Task<decimal?> TryConvertToUserCurrencyAsync(MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument, string fromCurrency, decimal value, string userCurrency)
    {
        try
        {
            return (await _currencyConverter.ConvertCurrency(fromCurrency, userCurrency, value, instrument.ExchangeName, instrument.ExchangeSite)).ReturnedValue;
        }
        catch (Exception ex)
        {
            await _logger.Error(ex, nameof(TryConvertToUserCurrencyAsync));
            return null;
        }
    }

    /// <summary>
    /// A null value yields an empty string, so the requirement sentence ends right after the native
    /// currency.
    /// </summary>
    private static string FormatApproximateUserValue(decimal? value, string userCurrency)
        => value is null ? string.Empty : $" ≈{NumberUtils.ToNiceNumber(value)} {userCurrency}";

    /// <summary>
    /// A missing value and a null formatter result both render as an em dash.
    /// </summary>
    private static string FormatTicketNumber(decimal? value)
        => value.HasValue ? TelegramUtils.FormatValue(value.Value, TelegramFormatting.RemoveTrailingZeros)?.ToString() ?? "—" : "—";

    private static string FormatTicketCurrency(decimal? value, string currencySymbol)
        => value.HasValue ? TelegramUtils.FormatCurrency(value.Value, currencySymbol, x => FormatTicketNumber(x)) : "—";

    /// <summary>
    /// Values under 60 print as minutes only. Larger values split into whole hours plus the
    /// remainder, which keeps any fraction: 135 gives 2 hours and 15 minutes, and 120 gives just
    /// the hour part.
    /// </summary>
    private static string FormatTime(decimal? minutes)
    {
        if (!minutes.HasValue)
            return "—";

        var totalMinutes = minutes.Value;
        if (totalMinutes < 60)
            return $"{NumberUtils.ToNiceNumber(totalMinutes)}m";

        var hours = decimal.Floor(totalMinutes / 60);
        var remainingMinutes = totalMinutes - hours * 60;

        return remainingMinutes == 0
            ? $"{NumberUtils.ToNiceNumber(hours)}h"
            : $"{NumberUtils.ToNiceNumber(hours)}h{NumberUtils.ToNiceNumber(remainingMinutes)}m";
    }

    /// <summary>
    /// The input is a fraction and is multiplied by 100 before formatting, so 0.025 becomes 2.5
    /// before the percent sign.
    /// </summary>
    private static string FormatPercentage(decimal value)
        => $"{NumberUtils.ToNiceNumber(value * 100)}%";

    private static string FormatPresetNumber(decimal value)
        => NumberUtils.AbbreviateNumber(value);

    /// <summary>
    /// Requires session.Exchange to be set. The activeSymbols set holds SymbolSW values from the
    /// funnel's added-or-updated positions and orders that belong to this account's API key.
    /// </summary>
    private List<MITEVEX.Models.DTO.Private.AccountInstrumentDTO> GetFilteredInstruments(TradeSession session)
    {
        var apiKey = session.Exchange!.SWExchangeInfo.KeyDTO.UniqueId;
        var activeSymbols = _sWFunnel.GetPositions().SelectMany(x => x.AddedOrUpdated).Where(x => x.ApiKeyUniqueId == apiKey).Select(x => x.SymbolSW)
            .Concat(_sWFunnel.GetOrders().SelectMany(x => x.AddedOrUpdated).Where(x => x.ApiKeyUniqueId == apiKey).Select(x => x.SymbolSW)).ToHashSet();

        // Instruments must be tradeable both on the exchange and for the account. The sort places
        // favourites first, then instruments with activity, then orders by display name ignoring
        // case.
        return session.Exchange.GetAccountInstruments()
            .Where(x => x.SWInstrumentTradeable && x.AccountInstrumentTradeable)
            .Where(x => MatchesKind(x, session.Kind))
            .Where(x => !session.FavouritesOnly || _favourites.IsFavourite(x))
            .Where(x => MatchesCurrency(x, session))
            .Where(x => MatchesSearch(x, session.Search))
            .OrderByDescending(x => _favourites.IsFavourite(x)).ThenByDescending(x => activeSymbols.Contains(x.SymbolSW))
            .ThenBy(TelegramInstrumentFormatter.Format, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The Spot filter also admits Index instruments, and any other filter value matches every
    /// instrument.
    /// </summary>
    private static bool MatchesKind(MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument, InstrumentFilter filter) => filter switch
    {
        InstrumentFilter.Perps => instrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Perpetual,
        InstrumentFilter.Spot => instrument.InstrumentKind is MITEVEX.Models.EngineModels.InstrumentKind.Spot or MITEVEX.Models.EngineModels.InstrumentKind.Index,
        InstrumentFilter.Futures => instrument.InstrumentKind == MITEVEX.Models.EngineModels.InstrumentKind.Future,
        _ => true
    };

    /// <summary>
    /// With no currency toggle on, nothing is filtered out. Spot and index instruments are judged
    /// by their quote currency and all others by their settlement currency. The toggles combine
    /// with OR, and Other matches any currency except USDT and USDC.
    /// </summary>
    private static bool MatchesCurrency(MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument, TradeSession session)
    {
        if (!session.USDT && !session.USDC && !session.Other)
            return true;

        var currency = instrument.InstrumentKind is MITEVEX.Models.EngineModels.InstrumentKind.Spot or MITEVEX.Models.EngineModels.InstrumentKind.Index ? instrument.QuoteCurrency : instrument.SettlementCurrency;
        return session.USDT && currency == "USDT" || session.USDC && currency == "USDC" || session.Other && currency is not "USDT" and not "USDC";
    }

    /// <summary>
    /// A blank search matches everything. Otherwise a hit on the display name, the exchange symbol
    /// or the SW symbol is enough.
    /// </summary>
    private static bool MatchesSearch(MITEVEX.Models.DTO.Private.AccountInstrumentDTO instrument, string search)
        => string.IsNullOrWhiteSpace(search) || Matches(TelegramInstrumentFormatter.Format(instrument), search)
            || Matches(instrument.SymbolExchange, search) || Matches(instrument.SymbolSW, search);

    /// <summary>
    /// Both strings are lowercased, so matching ignores case. A leading star means ends-with, a
    /// trailing star means starts-with, and anything else is a substring test; for example, "*usdt"
    /// matches text ending in "usdt".
    /// </summary>
    private static bool Matches(string text, string search)
    {
        search = search.ToLowerInvariant();
        text = text.ToLowerInvariant();
        return search.StartsWith('*') ? text.EndsWith(search[1..]) : search.EndsWith('*') ? text.StartsWith(search[..^1]) : text.Contains(search);
    }


    /// <summary>
    /// Ticks the currently chosen kind and sends the enum name on the "trade/k" route.
    /// </summary>
    private InlineKeyboardButton KindButton(string label, InstrumentFilter kind, TradeSession session)
        => new((session.Kind == kind ? "✓ " : string.Empty) + label) { CallbackData = new CallbackQueryCallbackData("trade/k", kind.ToString()).ToString() };

    private static InlineKeyboardButton ToggleButton(string label, bool selected, string value)
        => new((selected ? "✓ " : string.Empty) + label) { CallbackData = new CallbackQueryCallbackData("trade/f", value).ToString() };

    /// <summary>
    /// With at most one eligible account there is no account list to return to, so the back button
    /// goes home instead.
    /// </summary>
    private InlineKeyboardButton InstrumentBackButton()
        => GetEligibleAccounts().Count <= 1
            ? TelegramUi.BackButton(null, "/home")
            : TelegramUi.BackButton("Accounts", new CallbackQueryCallbackData("trade/back", "accounts").ToString());

    /// <summary>
    /// Keeps the label within 64 UTF-8 bytes. If it is too long, the exchange prefix stays whole
    /// and the account name is copied rune by rune, so multi-byte characters are never split, until
    /// the next rune plus "..." would pass the limit. For example, a 3-byte exchange name plus the
    /// 4-byte separator leaves 54 bytes for the name before the 3-byte suffix.
    /// </summary>
    private static string AccountButtonLabel(string exchangeName, string accountName)
    {
        const int maxBytes = 64;
        const string suffix = "...";

        var label = exchangeName + " · " + accountName;
        if (System.Text.Encoding.UTF8.GetByteCount(label) <= maxBytes)
            return label;

        var prefix = exchangeName + " · ";
        var output = new System.Text.StringBuilder(prefix);

        foreach (var rune in accountName.EnumerateRunes())
        {
            if (System.Text.Encoding.UTF8.GetByteCount(output.ToString()) + rune.Utf8SequenceLength + System.Text.Encoding.UTF8.GetByteCount(suffix) > maxBytes)
                break;

            output.Append(rune);
        }

        return output.Append(suffix).ToString();
    }

    /// <summary>
    /// Only loaded exchanges whose exchange name has full-trade permission qualify. They are sorted
    /// by exchange name and then account name, ignoring case, which fixes the order of the account
    /// buttons.
    /// </summary>
    private List<MITEVEX.Models.Interfaces.ISWExchange> GetEligibleAccounts()
    {
        var eligibleExchanges = _credentialsManager.GetPermissionedFullTradeExchanges().ToHashSet();
        return TelegramDataProvider.GetLoadedExchanges(_subWay)
            .Where(account => account.SWExchangeInfo.LoadingStatus == MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.Loaded)
            .Where(account => eligibleExchanges.Contains(account.SWExchangeInfo.KeyDTO.ExchangeName))
            .OrderBy(account => account.SWExchangeInfo.KeyDTO.ExchangeName.ToString(), StringComparer.OrdinalIgnoreCase)
            .ThenBy(account => account.SWExchangeInfo.KeyDTO.AccountName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Applies the same eligibility test as GetEligibleAccounts to a single account without
    /// building the list.
    /// </summary>
    private bool IsEligibleAccount(MITEVEX.Models.Interfaces.ISWExchange account)
        => account.SWExchangeInfo.LoadingStatus == MITEVEX.Models.EngineModels.SWExchangeLoadingStatus.Loaded &&
            _credentialsManager.GetPermissionedFullTradeExchanges().Contains(account.SWExchangeInfo.KeyDTO.ExchangeName);

    /// <summary>
    /// A ticket is offered only when the session has an account, that account is still eligible,
    /// and the ticket's own check passes for its exchange name.
    /// </summary>
    private bool TicketIsAvailable(TradeSession session, TicketType ticket)
        => session.Exchange is not null &&
            IsEligibleAccount(session.Exchange) &&
            _tickets.Get(ticket).IsAvailable(_credentialsManager, session.Exchange.SWExchangeInfo.KeyDTO.ExchangeName);

    private bool AlgoTicketIsAvailable(TradeSession session, MITEVEX.Models.EngineModels.Algos.Execution.ExecutionAlgoName algoName)
        => session.Exchange is not null &&
            IsEligibleAccount(session.Exchange) &&
            _tickets.IsAvailable(_credentialsManager, algoName, session.Exchange.SWExchangeInfo.KeyDTO.ExchangeName);

    /// <summary>
    /// Searches only eligible accounts by UniqueId; when there is no match, account is left null
    /// and the method returns false.
    /// </summary>
    private bool TryGetAccount(string id, out MITEVEX.Models.Interfaces.ISWExchange account)
    {
        account = GetEligibleAccounts().FirstOrDefault(x => x.SWExchangeInfo.KeyDTO.UniqueId == id)!;
        return account is not null;
    }

    /// <summary>
    /// Always reports at least one page, even for an empty list; with a page size of 10, 21 items
    /// give 3 pages.
    /// </summary>
    private static int PageCount(int count) => Math.Max(1, (int)Math.Ceiling(count / (decimal)PageSize));
}
