/*
 * Builds immutable grid-cell values that describe an account's instrument: symbol texts, exchange,
 * currencies and kind, taken from an instrument description, plus optional account name, key id,
 * leverage and hedge flag. Every From overload ends in one of the two private constructors.
 * Instrument properties are read through null-conditional access, so a null source gives null
 * fields and the default exchange. SymbolSW is the value's identity elsewhere in the type: it is
 * the group key, the sort key and the preferred string form.
 */
using VirtualGrid.Common;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models;

[Cell(
    GroupKeySelectorMethodName = nameof(AccountSymbolDisplayValue.GetGroupKey),
    GenerateWrapper = true
    )]
public readonly record struct AccountSymbolDisplayValue : IComparable<AccountSymbolDisplayValue>, IRequestDMAParameters
{
    public string? SymbolMainText { get; }
    public string? SymbolSubText { get; }
    public ExchangeName Exchange { get; }
    public string? BaseCurrencyDisplay { get; }
    public InstrumentKind? InstrumentKind { get; }
    public string? SettlementCurrency { get; }
    public string? ApiKeyUniqueId { get; }
    public string? AccountName { get; }
    public decimal? LeverageInCurrentMarginMode { get; }
    public bool? IsHedgeMode { get; }
    public string? SymbolSW { get; }

    /// <summary>
    /// Leaves AccountName, ApiKeyUniqueId, LeverageInCurrentMarginMode and IsHedgeMode at null;
    /// only the instrument-derived fields and SymbolSW are set.
    /// </summary>
    private AccountSymbolDisplayValue(
        IRequiredInstrumentPropertiesForSymbolDisplay? symbolDisplay,
        string? symbolSW)
    {
        SymbolMainText = symbolDisplay?.GetSymbolMainText();
        SymbolSubText = symbolDisplay?.GetSymbolSubText();
        // Exchange is not nullable, so with no instrument it falls back to the enum's default
        // value.
        Exchange = symbolDisplay?.ExchangeName ?? default;
        BaseCurrencyDisplay = symbolDisplay?.SWDisplayBaseCurrency;
        InstrumentKind = symbolDisplay?.InstrumentKind;
        SettlementCurrency = symbolDisplay?.SettlementCurrency;
        SymbolSW = symbolSW;
    }

    private AccountSymbolDisplayValue(
        string? symbolMainText,
        string? symbolSubText,
        ExchangeName exchange,
        string? baseCurrencyDisplay,
        InstrumentKind? instrumentKind,
        string? settlementCurrency,
        string? accountName,
        string? apiKeyUniqueId,
        decimal? leverageInCurrentMarginMode,
        bool? isHedgeMode,
        string? symbolSW)
    {
        SymbolMainText = symbolMainText;
        SymbolSubText = symbolSubText;
        Exchange = exchange;
        BaseCurrencyDisplay = baseCurrencyDisplay;
        InstrumentKind = instrumentKind;
        SettlementCurrency = settlementCurrency;
        
        AccountName = accountName;
        ApiKeyUniqueId = apiKeyUniqueId;
        LeverageInCurrentMarginMode = leverageInCurrentMarginMode;
        IsHedgeMode = isHedgeMode;

        SymbolSW = symbolSW;
    }

    /// <summary>
    /// The cast selects the AccountInstrumentDTO overload, which forwards null for every argument,
    /// so all fields are null and Exchange is default.
    /// </summary>
    public static AccountSymbolDisplayValue Empty => From((AccountInstrumentDTO)null, null);

    public static AccountSymbolDisplayValue From(
        IRequiredInstrumentPropertiesForSymbolDisplay symbolDisplay,
        string symbolSW)
        => new(symbolDisplay, symbolSW);

    /// <summary>
    /// Reads the instrument properties up front and passes them with the account arguments to the
    /// full constructor; a null symbolDisplay gives null texts and the default exchange, but the
    /// account arguments are still kept.
    /// </summary>
    public static AccountSymbolDisplayValue From(
        IRequiredInstrumentPropertiesForSymbolDisplay? symbolDisplay,
        string? accountName,
        string? apiKeyUniqueId,
        decimal? leverageInCurrentMarginMode,
        bool? isHedgeMode,
        string? symbolSW)
    {
        var symbolMainText = symbolDisplay?.GetSymbolMainText();
        var symbolSubText = symbolDisplay?.GetSymbolSubText();
        var exchange = symbolDisplay?.ExchangeName ?? default;
        var baseCurrencyDisplay = symbolDisplay?.SWDisplayBaseCurrency;
        var instrumentKind = symbolDisplay?.InstrumentKind;
        var settlementCurrency = symbolDisplay?.SettlementCurrency;
        
        return new AccountSymbolDisplayValue(
            symbolMainText,
            symbolSubText,
            exchange,
            baseCurrencyDisplay,
            instrumentKind,
            settlementCurrency,
            accountName,
            apiKeyUniqueId,
            leverageInCurrentMarginMode,
            isHedgeMode,
            symbolSW);
    }

    /// <summary>
    /// The instrument supplies the display properties and also the key id, the result of
    /// GetLeverageForCurrentMarginMode, the hedge flag and SymbolSW; a null instrument turns all of
    /// these into nulls.
    /// </summary>
    public static AccountSymbolDisplayValue From(
        AccountInstrumentDTO accountInstrument,
        string accountName)
    => From(
        accountInstrument,
        accountName,
        accountInstrument?.ApiKeyUniqueId,
        accountInstrument?.GetLeverageForCurrentMarginMode(),
        accountInstrument?.HedgeMode,
        accountInstrument?.SymbolSW);


    /// <summary>
    /// Takes every field as a raw value, for callers without an instrument object; a null exchange
    /// is stored as the enum's default.
    /// </summary>
    public static AccountSymbolDisplayValue From(
    string? symbolMainText,
    string? symbolSubText,
    ExchangeName? exchange,
    string? baseCurrencyDisplay,
    InstrumentKind? instrumentKind,
    string? settlementCurrency,
    string? accountName,
    string? apiKeyUniqueId,
    decimal? leverageInCurrentMarginMode,
    bool? isHedgeMode,
    string? symbolSW)
    => new(
        symbolMainText,
        symbolSubText,
        exchange ?? default,
        baseCurrencyDisplay,
        instrumentKind,
        settlementCurrency,
        accountName,
        apiKeyUniqueId,
        leverageInCurrentMarginMode,
        isHedgeMode,
        symbolSW);

    /// <summary>
    /// Named by the Cell attribute as the group key selector, so rows group by SymbolSW; a null
    /// value or a null SymbolSW gives a null key.
    /// </summary>
    public static string? GetGroupKey(AccountSymbolDisplayValue? value)
    {
        return value?.SymbolSW;
    }

    /// <summary>
    /// Orders by SymbolSW alone, using ordinal (case-sensitive) comparison; string.Compare places
    /// null before any string, and values that differ only in other fields compare as 0.
    /// </summary>
    public int CompareTo(AccountSymbolDisplayValue other)
        => string.Compare(SymbolSW, other.SymbolSW, StringComparison.Ordinal);

    /// <summary>
    /// When SymbolSW is null, main text, sub text and settlement currency are joined with '|', e.g.
    /// "A|B|C"; null parts become empty, so Empty prints "||".
    /// </summary>
    public override string ToString() => SymbolSW ?? $"{SymbolMainText}|{SymbolSubText}|{SettlementCurrency}";

}
