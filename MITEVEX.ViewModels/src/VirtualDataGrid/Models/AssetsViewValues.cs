/*
 * Defines value types marked with the Cell attribute for symbols and underlyings, each ordered by
 * ordinal string comparison. The two symbol types name a group-key method and an aggregation
 * method in that attribute. Aggregation folds a sequence of values into one, keeping a field only
 * when every value agrees on it. SymbolDisplayValue is strict: a disagreement in any of its six
 * display fields collapses the whole result to Empty, while SymbolValue blanks each disagreeing
 * field on its own. Both aggregators return Empty for an empty sequence, a null element or a
 * thrown exception, and they log the exception first.
 */
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.VirtualDataGrid.Models
{

    [Cell(GroupKeySelectorMethodName = nameof(GetGroupKey), AggregatorMethodName = nameof(Aggregate), GenerateWrapper = true)]
    public partial record struct SymbolDisplayValue : IComparable<SymbolDisplayValue>, IRequestDMAParameters
    {
        /// <summary>
        /// These are set only through the private constructor, so values come from From, Empty or
        /// Aggregate, and any of these strings may hold null, as Empty does for all of them.
        /// </summary>
        public readonly string SymbolMainText { get; }
        public readonly string SymbolSubText { get; }
        public readonly ExchangeName Exchange { get; }
        public readonly string BaseCurrencyDisplay { get; }
        public readonly InstrumentKind? InstrumentKind { get; }
        public readonly string SettlementCurrency { get; }
        /// <summary>
        /// This is the identity string. It is the group key and the sort key, and when set it is
        /// also the ToString result. Aggregate keeps it only if all values share it.
        /// </summary>
        public readonly string SymbolSW { get; }
        /// <summary>
        /// Aggregate keeps this only when every value carries the same one; otherwise it is null.
        /// </summary>
        public readonly string ApiKeyUniqueId { get; }

        private SymbolDisplayValue(string? symbolMainText, string? symbolSubText, ExchangeName exchange, string? baseCurrencyDisplay, InstrumentKind? instrumentKind, string? settlementCurrency, string? symbolSW, string? apiKeyUniqueId)
        {
            SymbolMainText = symbolMainText;
            SymbolSubText = symbolSubText;
            Exchange = exchange;
            BaseCurrencyDisplay = baseCurrencyDisplay;
            InstrumentKind = instrumentKind;
            SettlementCurrency = settlementCurrency;
            this.SymbolSW = symbolSW;
            ApiKeyUniqueId = apiKeyUniqueId;
        }

        /// <summary>
        /// This is built anew on each access, with all strings null, InstrumentKind null and
        /// Exchange at default(ExchangeName). Every failing aggregation returns it.
        /// </summary>
        public static SymbolDisplayValue Empty => From(symbolDisplay: null, symbolSW: null, apiKeyUniqueID: null);

        /// <summary>
        /// Copies the display properties from the instrument. A null instrument gives null fields
        /// and the default exchange, leaving only symbolSW and apiKeyUniqueID set.
        /// </summary>
        public static SymbolDisplayValue From(IRequiredInstrumentPropertiesForSymbolDisplay? symbolDisplay, string? symbolSW, string? apiKeyUniqueID = null)
        {
            return new(symbolDisplay?.GetSymbolMainText(),
                       symbolDisplay?.GetSymbolSubText(),
                       exchange: symbolDisplay?.ExchangeName ?? default,
                       symbolDisplay?.SWDisplayBaseCurrency,
                       symbolDisplay?.InstrumentKind,
                       symbolDisplay?.SettlementCurrency,
                       symbolSW,
                       apiKeyUniqueID);
        }

        public static SymbolDisplayValue From(string? symbolMainText, string? symbolSubText, ExchangeName exchange, string? baseCurrencyDisplay, InstrumentKind? instrumentKind, string? settlementCurrency, string? symbolSW, string? apiKeyUniqueID)
        {
            return new SymbolDisplayValue(symbolMainText, symbolSubText, exchange, baseCurrencyDisplay, instrumentKind, settlementCurrency, symbolSW, apiKeyUniqueID);
        }

        /// <summary>
        /// The group key is SymbolSW, so a null cell or a value without SymbolSW yields a null key.
        /// </summary>
        public static string? GetGroupKey(SymbolDisplayValue? value)
        {
            if (value is null) return null;
            return value.Value.SymbolSW;
        }

        public int CompareTo(SymbolDisplayValue other)
        {
            // Compares SymbolSW only, ordinal and case-sensitive. A null SymbolSW sorts before any
            // non-null one, and the display fields do not affect order.
            return string.Compare(SymbolSW, other.SymbolSW, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns one value for a group. The result is Empty unless all values share the six
        /// display fields, and SymbolSW and ApiKeyUniqueId are kept only where all values agree.
        /// </summary>
        public static SymbolDisplayValue Aggregate(IEnumerable<SymbolDisplayValue> values)
        {
            try
            {
                if (values is null || !values.Any()) return Empty;

                // The first value seeds every field, so the loop also compares it with itself,
                // which changes nothing.
                var first = values.First();
                var baseCurrencyDisplay = first.BaseCurrencyDisplay;
                var symbolMainText = first.SymbolMainText;
                var symbolSubText = first.SymbolSubText;
                var exchange = first.Exchange;
                var instrumentKind = first.InstrumentKind;
                var settlementCurrency = first.SettlementCurrency;
                string? symbolSW = first.SymbolSW;
                string? apiKeyUniqueId = first.ApiKeyUniqueId;

                foreach (var value in values)
                {
                    // Example: two values with equal display fields but SymbolSW "A" and "B" pass
                    // these checks, then SymbolSW becomes null and ToString falls back to the
                    // main|sub|settlement text. If their SettlementCurrency differed instead, the
                    // result would be Empty.
                    if (baseCurrencyDisplay != value.BaseCurrencyDisplay) return Empty;
                    if (symbolMainText != value.SymbolMainText) return Empty;
                    if (symbolSubText != value.SymbolSubText) return Empty;
                    if (exchange != value.Exchange) return Empty;
                    if (instrumentKind != value.InstrumentKind) return Empty;
                    if (settlementCurrency != value.SettlementCurrency) return Empty;
                    // Once null, SymbolSW stays null, because any later value either differs again
                    // or is itself null.
                    if (symbolSW != value.SymbolSW) symbolSW = null;
                    if (apiKeyUniqueId != value.ApiKeyUniqueId) apiKeyUniqueId = null;
                }

                return From(symbolMainText, symbolSubText, exchange, baseCurrencyDisplay, instrumentKind, settlementCurrency, symbolSW, apiKeyUniqueId);
            }
            catch (Exception e)
            {
                // The exception message and the method name go to the logger, and control then
                // reaches the final return of Empty.
                MITEVEX.Utilities.GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(Aggregate));
            }

            return Empty;
        }

        /// <summary>
        /// Follows the same rules as the non-nullable overload, except that a null element, first
        /// or later, makes the whole result Empty rather than being skipped.
        /// </summary>
        public static SymbolDisplayValue Aggregate(IEnumerable<SymbolDisplayValue?> values)
        {
            try
            {
                if (values is null || !values.Any()) return Empty;

                var firstValue = values.First();
                if (firstValue is null) return Empty;

                var first = firstValue.Value;
                var baseCurrencyDisplay = first.BaseCurrencyDisplay;
                var symbolMainText = first.SymbolMainText;
                var symbolSubText = first.SymbolSubText;
                var exchange = first.Exchange;
                var instrumentKind = first.InstrumentKind;
                var settlementCurrency = first.SettlementCurrency;
                string? symbolSW = first.SymbolSW;
                string? apiKeyUniqueId = first.ApiKeyUniqueId;

                foreach (var value in values)
                {
                    if (value is null) return Empty;

                    var current = value.Value;

                    if (baseCurrencyDisplay != current.BaseCurrencyDisplay) return Empty;
                    if (symbolMainText != current.SymbolMainText) return Empty;
                    if (symbolSubText != current.SymbolSubText) return Empty;
                    if (exchange != current.Exchange) return Empty;
                    if (instrumentKind != current.InstrumentKind) return Empty;
                    if (settlementCurrency != current.SettlementCurrency) return Empty;
                    if (symbolSW != current.SymbolSW) symbolSW = null;
                    if (apiKeyUniqueId != current.ApiKeyUniqueId) apiKeyUniqueId = null;
                }

                return From(symbolMainText, symbolSubText, exchange, baseCurrencyDisplay, instrumentKind, settlementCurrency, symbolSW, apiKeyUniqueId);
            }
            catch (Exception e)
            {
                MITEVEX.Utilities.GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(Aggregate));
            }

            return Empty;
        }

        public override string ToString()
        {
            // Prefers SymbolSW. Without it, this joins the main text, sub text and settlement
            // currency with '|', and null parts show as empty text.
            return SymbolSW ?? $"{SymbolMainText}|{SymbolSubText}|{SettlementCurrency}";
        }
    }

    [Cell(GroupKeySelectorMethodName = nameof(GetGroupKey), AggregatorMethodName = nameof(Aggregate), GenerateWrapper = true)]
    public partial record struct SymbolValue : IComparable<SymbolValue>, IRequestDMAParameters
    {
        /// <summary>
        /// Unlike SymbolDisplayValue, this record struct has a public constructor and can be
        /// changed through public setters.
        /// </summary>
        public SymbolValue(string? CurrencyCode, string? Symbol, string? SymbolSW, ExchangeName Exchange, string? ApiKeyUniqueId)
        {
            this.CurrencyCode = CurrencyCode;
            this.Symbol = Symbol;
            this.SymbolSW = SymbolSW;
            this.Exchange = Exchange;
            this.ApiKeyUniqueId = ApiKeyUniqueId;
        }

        public string? CurrencyCode { get; set; }

        public string? Symbol { get; set; }

        public string? SymbolSW { get; set; }

        public ExchangeName Exchange { get; set; }

        public string? ApiKeyUniqueId { get; set; }

        /// <summary>
        /// Lets Aggregate unpack values into tuples in the order currency code, symbol, SymbolSW,
        /// exchange, API key id.
        /// </summary>
        public readonly void Deconstruct(out string? CurrencyCode, out string? Symbol, out string? SymbolSW, out ExchangeName Exchange, out string? ApiKeyUniqueId)
        {
            CurrencyCode = this.CurrencyCode;
            Symbol = this.Symbol;
            SymbolSW = this.SymbolSW;
            Exchange = this.Exchange;
            ApiKeyUniqueId = this.ApiKeyUniqueId;
        }

        public int CompareTo(SymbolValue other)
        {
            // Sorts by Symbol, not SymbolSW, using ordinal, case-sensitive comparison with null
            // first. GetGroupKey likewise groups by Symbol.
            return string.Compare(Symbol, other.Symbol, StringComparison.Ordinal);
        }

        public static string? GetGroupKey(SymbolValue? value)
        {
            if (value is null) return null;
            return value.Value.Symbol;
        }

        public override string ToString()
        {
            // A null Symbol shows as empty text.
            return Symbol ?? string.Empty;
        }

        public static SymbolValue Empty => From(null, null, null, default, null);

        public static SymbolValue From(string? currencyCode, string? symbol, string? symbolSW, ExchangeName exchange, string? apiKeyUniqueId)
        {
            return new SymbolValue(currencyCode, symbol, symbolSW, exchange, apiKeyUniqueId);
        }

        /// <summary>
        /// Merges field by field. Each field keeps its shared value, or is cleared to null
        /// (Exchange to default) where values differ, so a mixed group still shows what it has in
        /// common. Example: ("USD","BTC",...) and ("EUR","BTC",...) give currency code null and
        /// symbol "BTC".
        /// </summary>
        public static SymbolValue Aggregate(IEnumerable<SymbolValue> values)
        {
            try
            {
                if (values is null || !values.Any()) return Empty;

                var (currencyCode, symbol, symbolSW, exchange, apiKeyUniqueId) = values.First();

                // The loop variables differ from the accumulators only in capitalization. The
                // capitalized names hold the current value and the lowercase names the running
                // result.
                foreach (var (CurrencyCode, Symbol, SymbolSW, Exchange, ApiKeyUniqueId) in values)
                {
                    if (currencyCode != CurrencyCode) currencyCode = null;
                    if (symbol != Symbol) symbol = null;
                    if (symbolSW != SymbolSW) symbolSW = null;
                    // The default ExchangeName here matches the value Empty uses.
                    if (exchange != Exchange) exchange = default;
                    if (apiKeyUniqueId != ApiKeyUniqueId) apiKeyUniqueId = null;
                }

                return From(currencyCode, symbol, symbolSW, exchange, apiKeyUniqueId);
            }
            catch (Exception e)
            {
                MITEVEX.Utilities.GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(Aggregate));
            }

            return Empty;
        }

        /// <summary>
        /// Any null element, first or later, makes the result Empty. Every path returns a value, so
        /// callers never receive null despite the nullable return type.
        /// </summary>
        public static SymbolValue? Aggregate(IEnumerable<SymbolValue?> values)
        {
            try
            {
                if (values is null || !values.Any()) return Empty;

                var firstValue = values.First();
                if (firstValue is null) return Empty;

                var (currencyCode, symbol, symbolSW, exchange, apiKeyUniqueId) = firstValue.Value;

                foreach (var value in values)
                {
                    if (value is null) return Empty;

                    var (CurrencyCode, Symbol, SymbolSW, Exchange, ApiKeyUniqueId) = value.Value;

                    if (currencyCode != CurrencyCode) currencyCode = null;
                    if (symbol != Symbol) symbol = null;
                    if (symbolSW != SymbolSW) symbolSW = null;
                    if (exchange != Exchange) exchange = default;
                    if (apiKeyUniqueId != ApiKeyUniqueId) apiKeyUniqueId = null;
                }

                return From(currencyCode, symbol, symbolSW, exchange, apiKeyUniqueId);
            }
            catch (Exception e)
            {
                MITEVEX.Utilities.GlobalServices.Logger.LogErrorMessageOnce(e.Message, nameof(Aggregate));
            }

            return Empty;
        }
    }

    [Cell(GenerateWrapper = true)]
    public readonly partial record struct UnderlyingDisplayStringValue(string? Display, string? Full) : IComparable<UnderlyingDisplayStringValue>
    {
        /// <summary>
        /// Displays Full, not Display, so a null Full yields a null string.
        /// </summary>
        public override string ToString()
        {
            return Full;
        }

        /// <summary>
        /// Orders by Full alone using ordinal comparison. Display plays no part in ordering, though
        /// the record's generated equality still compares both fields.
        /// </summary>
        public int CompareTo(UnderlyingDisplayStringValue other)
        {
            return string.CompareOrdinal(Full, other.Full);
        }
    }
}
