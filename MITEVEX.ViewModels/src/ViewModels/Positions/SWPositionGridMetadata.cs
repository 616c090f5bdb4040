/*
 * Defines the columns of a virtual data grid that lists SWPositionDTO rows, with one private
 * static method per column that reads a single DTO and returns that cell's value. The
 * VirtualGridMetadata attribute ties the partial class to the DTO type and sets GenerateViewModel.
 * Each GridColumn or GridCalculatedColumn attribute gives the header text and the column's
 * options: sorting, grouping, default visibility, display format, a custom column or cell-settings
 * type, and an aggregator or sentiment calculator named by type and method. The class holds no
 * fields, so the methods share no state and need no call order. Most money columns pair an amount
 * with its currency code through CurrencyValue.From(code, amount), so each amount carries its
 * unit.
 */
using System;
using MITEVEX.Core.ViewModels.ViewModels.DataGrid.Columns;
using MITEVEX.Models.DTO.Private;
using MITEVEX.WebService.Models;
using MITEVEX.ViewModels.VirtualDataGrid;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Models.EngineModels;
using static MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid.IxnorenColumns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;
using VirtualGrid.Avalonia.Utils;
using PositionSide = MITEVEX.Models.EngineModels.PositionSide;


namespace MITEVEX.ViewModels.ViewModels.Positions;

[VirtualGridMetadata(typeof(SWPositionDTO), GenerateViewModel = true)]
public partial class SWPositionGridMetadata
{
    /// <summary>
    /// KeyColumn makes this the row key; it returns the DTO's UniqueId, is hidden by default, and
    /// cannot be sorted or grouped, so it identifies rows without being shown.
    /// </summary>
    [KeyColumn]
    [GridColumn("Id", AllowSort = false, AllowGroup = false, VisibleByDefault = false)]
    private static int UniqueId(SWPositionDTO dto) => dto.UniqueId;

    /// <summary>
    /// Exchange is the only column here that sets both a custom ColumnType (ExchangeColumn) and a
    /// CellSettingsType; the value is the nullable exchange name, so a row without one yields null.
    /// </summary>
    [GridColumn("Exchange", AllowSort = true, AllowGroup = true, ColumnType = typeof(ExchangeColumn), CellSettingsType = typeof(ExchangeColumnSettingsViewModel))]
    private static ExchangeName? Exchange(SWPositionDTO dto) => dto.ExchangeName;

    /// <summary>
    /// Site carries the nullable exchange site and is hidden by default, like most of the secondary
    /// columns further down.
    /// </summary>
    [GridColumn("Site", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    private static ExchangeSite? Site(SWPositionDTO dto) => dto.ExchangeSite;

    [GridColumn("Acc. Name", AllowSort = true, AllowGroup = true)]
    private static string AccountName(SWPositionDTO dto) => dto.AccountName;

    /// <summary>
    /// The MITEVEX symbol is passed as both symbol and symbolSW.
    /// </summary>
    [GridCalculatedColumn("Symbol (MITEVEX)", AllowSort = true, AllowGroup = true, VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolSW(SWPositionDTO dto) => SymbolValue.From(dto.SWDisplayBaseCurrency, symbol: dto.SymbolSW, symbolSW: dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId);

    /// <summary>
    /// This differs from the column above only in the symbol argument. symbolSW stays
    /// dto.SymbolSW in both, so both columns are built from the same MITEVEX symbol.
    /// </summary>
    [GridCalculatedColumn("Symbol (Exch)", AllowSort = true, AllowGroup = true, VisibleByDefault = false, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolValue SymbolExchange(SWPositionDTO dto) => SymbolValue.From(dto.SWDisplayBaseCurrency, symbol: dto.SymbolExchange, symbolSW: dto.SymbolSW, dto.ExchangeName, dto.ApiKeyUniqueId);

    /// <summary>
    /// The default-visible symbol column passes the whole DTO to SymbolDisplayValue.From, together
    /// with the MITEVEX symbol and the API key id, while the two hidden symbol columns above pass
    /// individual fields.
    /// </summary>
    [GridCalculatedColumn("Symbol", AllowSort = true, AllowGroup = true, CellSettingsType = typeof(SymbolColumnSettingsViewModel))]
    private static SymbolDisplayValue SymbolDisplay(SWPositionDTO dto) => SymbolDisplayValue.From(dto, dto.SymbolSW, dto.ApiKeyUniqueId);

    /// <summary>
    /// Sentiment for Side comes from the BuySell method on this same class rather than from
    /// SentimentCalculators, so the rule for this column is defined there.
    /// </summary>
    [GridCalculatedColumn("Side", AllowSort = true, AllowGroup = true, VisibleByDefault = false, SentimentCalculatorType = typeof(SWPositionGridMetadata), SentimentCalculatorMethodName = nameof(BuySell))]
    private static PositionSide? Side(SWPositionDTO dto) => dto.PositionSide;

    [GridColumn("Type", AllowSort = true, AllowGroup = true)]
    private static InstrumentKind? Type(SWPositionDTO dto) => dto.InstrumentKind;

    /// <summary>
    /// The quantity is paired with the exchange's own unit string (QuantityExchangeUnit) rather
    /// than a currency code. It is totalled through CurrencyValue.Aggregate, and trailing zeros are
    /// removed on display, so 1.5000 shows as 1.5.
    /// </summary>
    [GridCalculatedColumn("Qty (exch)", Format = ColumnFormatting.RemoveTrailingZeros, AllowSort = true, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue QuantityExchange(SWPositionDTO dto) => CurrencyValue.From(dto.QuantityExchangeUnit, dto.QuantityExchange);

    /// <summary>
    /// Entry Value, Current Value, UPnL, and the user-currency Exposure, RPnL and TPnl columns all
    /// set UserCurrencyColumn and pair their amount with dto.UserCurrency. A new user-currency
    /// column needs both settings to match them.
    /// </summary>
    [GridCalculatedColumn("Entry Value", ColumnType = typeof(UserCurrencyColumn), AllowSort = true, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue EntryQuantityInCurrentUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.EntryQuantityInCurrentUserCurrency);

    [GridCalculatedColumn("Current Value", ColumnType = typeof(UserCurrencyColumn), AllowSort = true, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue CurrentValueUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.CurrentValueUserCurrency);

    /// <summary>
    /// Entry Price and the other price columns set Aggregate = false, so they are left out of
    /// totals. The amount is paired with the quote currency.
    /// </summary>
    [GridCalculatedColumn("Entry Price", Format = ColumnFormatting.RemoveTrailingZeros, AllowSort = true, Aggregate = false)]
    private static CurrencyValue EntryPriceQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.EntryPriceQuoteCurrency);

    [GridCalculatedColumn("Mark Price", Format = ColumnFormatting.RemoveTrailingZeros, AllowSort = true, Aggregate = false)]
    private static CurrencyValue MarkPriceQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.MarkPriceQuoteCurrency);

    [GridCalculatedColumn("UPnL", ColumnType = typeof(UserCurrencyColumn), AllowSort = true, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue UnrealisedPnLUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.UnrealisedPnLUserCurrency);

    /// <summary>
    /// Liquidation price differs from the other price columns in two ways: it is formatted to
    /// significant digits instead of having trailing zeros removed, and its sentiment comes from
    /// NegativeLow on this class.
    /// </summary>
    [GridCalculatedColumn("Liq Price", Format = ColumnFormatting.SignificantDigits, AllowSort = true, Aggregate = false, SentimentCalculatorType = typeof(SWPositionGridMetadata), SentimentCalculatorMethodName = nameof(NegativeLow))]
    private static CurrencyValue LiquidationPriceQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.LiquidationPriceQuoteCurrency);

    /// <summary>
    /// Builds text from a fraction. Null gives an empty string, and anything above 5 gives the
    /// fixed text "&gt;500 %". The rest goes through P2 in the current culture, so 0.1234 shows as
    /// 12.34 percent and exactly 5 still shows as 500.00 percent. Sentiment comes from
    /// LiquidationPercentageSentiment on this class.
    /// </summary>
    [GridColumn("% to Liquidation", AllowSort = true, Aggregate = false, SentimentCalculatorType = typeof(SWPositionGridMetadata), SentimentCalculatorMethodName = nameof(LiquidationPercentageSentiment))]
    private static string LiquidationPercentageFromMark(SWPositionDTO dto) => dto.LiquidationPercentageFromMark is null ? string.Empty : dto.LiquidationPercentageFromMark > 5 ? ">500 %" : $"{dto.LiquidationPercentageFromMark.Value:P2}";

    [GridColumn("Margin", AllowSort = true, AllowGroup = true)]
    private static MarginMode? MarginMode(SWPositionDTO dto) => dto.MarginMode;

    [GridCalculatedColumn("Leverage", AllowSort = true, Aggregate = false)]
    private static decimal? Leverage(SWPositionDTO dto) => dto.Leverage.NotNullOrZero();

    [GridColumn("ExpiryDateTime", AllowSort = true, VisibleByDefault = false)]
    private static DateTime? ExpiryDateTime(SWPositionDTO dto) => dto.ExpiryDateTime;

    /// <summary>
    /// Delta and Cont. Multiplier are non-nullable decimals, so each row always shows a number,
    /// zero included. Both are excluded from aggregation.
    /// </summary>
    [GridColumn("Delta", AllowSort = true, VisibleByDefault = false, Aggregate = false)]
    private static decimal Delta(SWPositionDTO dto) => dto.Delta;

    /// <summary>
    /// The four currency-code columns (Base, Quote, User, Settle) expose the same codes that the
    /// CurrencyValue columns use as units. All of them except Curr (User) can be grouped.
    /// </summary>
    [GridColumn("Curr (Base)", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    private static string BaseCurrency(SWPositionDTO dto) => dto.BaseCurrency;

    [GridColumn("Curr (Quote)", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    private static string QuoteCurrency(SWPositionDTO dto) => dto.QuoteCurrency;

    [GridColumn("Curr (User)", AllowSort = true, VisibleByDefault = false)]
    private static string UserCurrency(SWPositionDTO dto) => dto.UserCurrency;

    [GridColumn("Curr (Settle)", AllowSort = true, AllowGroup = true, VisibleByDefault = false)]
    private static string SettlementCurrency(SWPositionDTO dto) => dto.SettlementCurrency;

    /// <summary>
    /// The raw unit string behind Qty (exch) is hidden by default and cannot be grouped.
    /// </summary>
    [GridColumn("Qty (Exch) Unit", AllowSort = true, VisibleByDefault = false)]
    private static string QuantityExchangeUnit(SWPositionDTO dto) => dto.QuantityExchangeUnit;

    [GridColumn("Cont. Multiplier", AllowSort = true, VisibleByDefault = false, Aggregate = false)]
    private static decimal Multiplier(SWPositionDTO dto) => dto.Multiplier;

    /// <summary>
    /// The base and quote quantity columns pair each entry quantity with its matching currency
    /// code, here BaseCurrency with EntryQuantityBaseCurrency. Swapping the code would label the
    /// amount with the wrong currency.
    /// </summary>
    [GridCalculatedColumn("Qty (Base)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue EntryQuantityBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.EntryQuantityBaseCurrency);

    [GridCalculatedColumn("Qty (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue EntryQuantityQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.EntryQuantityQuoteCurrency);

    [GridCalculatedColumn("Exposure (Base)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue ExposureBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.ExposureBaseCurrency);

    /// <summary>
    /// Exposure (Quote) is the only column that uses InversePositiveNegative; its base and
    /// user-currency counterparts use PositiveNegative.
    /// </summary>
    [GridCalculatedColumn("Exposure (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.InversePositiveNegative))]
    private static CurrencyValue ExposureQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.ExposureQuoteCurrency);

    [GridCalculatedColumn("Exposure", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative), ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue ExposureUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.ExposureUserCurrency);

    /// <summary>
    /// Last Price is a hidden price column with trailing zeros removed and no aggregation, paired
    /// with the quote currency like Entry and Mark Price.
    /// </summary>
    [GridCalculatedColumn("Last Price", Format = ColumnFormatting.RemoveTrailingZeros, AllowSort = true, VisibleByDefault = false, Aggregate = false)]
    private static CurrencyValue LastPriceQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.LastPriceQuoteCurrency);

    /// <summary>
    /// The UPnL, RPnL and TPnl blocks each repeat one pattern in four currencies: Base, Quote and
    /// Settle with their own codes, plus the user-currency variant, which alone sets
    /// UserCurrencyColumn. All of them are hidden by default except UPnL in user currency.
    /// </summary>
    [GridCalculatedColumn("UPnL (Base)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue UnrealisedPnLBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.UnrealisedPnLBaseCurrency);

    [GridCalculatedColumn("UPnL (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue UnrealisedPnLQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.UnrealisedPnLQuoteCurrency);

    /// <summary>
    /// The settlement-currency variant pairs its amount with dto.SettlementCurrency rather than the
    /// base or quote code.
    /// </summary>
    [GridCalculatedColumn("UPnL (Settle)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue UnrealisedPnLSettlementCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.SettlementCurrency, dto.UnrealisedPnLSettlementCurrency);

    /// <summary>
    /// The realised columns follow the unrealised block; the user-currency variant has the plain
    /// header RPnL.
    /// </summary>
    [GridCalculatedColumn("RPnL (Base)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue RealisedPnLBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.RealisedPnLBaseCurrency);

    [GridCalculatedColumn("RPnL (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue RealisedPnLQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.RealisedPnLQuoteCurrency);

    [GridCalculatedColumn("RPnL", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative), ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue RealisedPnLUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.RealisedPnLUserCurrency);

    [GridCalculatedColumn("RPnL (Settle)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue RealisedPnLSettlementCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.SettlementCurrency, dto.RealisedPnLSettlementCurrency);

    /// <summary>
    /// The total PnL columns mirror the realised block, with the unsuffixed header TPnl for the
    /// user-currency variant.
    /// </summary>
    [GridCalculatedColumn("TPnl (Base)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue TotalPnLBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.TotalPnLBaseCurrency);

    [GridCalculatedColumn("TPnl (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue TotalPnLQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.TotalPnLQuoteCurrency);

    [GridCalculatedColumn("TPnl", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative), ColumnType = typeof(UserCurrencyColumn))]
    private static CurrencyValue TotalPnLUserCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.UserCurrency, dto.TotalPnLUserCurrency);

    [GridCalculatedColumn("TPnl (Settle)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate), SentimentCalculatorType = typeof(SentimentCalculators), SentimentCalculatorMethodName = nameof(SentimentCalculators.PositiveNegative))]
    private static CurrencyValue TotalPnLSettlementCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.SettlementCurrency, dto.TotalPnLSettlementCurrency);

    /// <summary>
    /// The two initial-margin columns are the only aggregated CurrencyValue columns without a
    /// sentiment calculator, so they are totalled but get no sentiment.
    /// </summary>
    [GridCalculatedColumn("Init Margin (Base)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate))]
    private static CurrencyValue MarginInitialBaseCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.BaseCurrency, dto.MarginInitialBaseCurrency);

    /// <summary>
    /// The quote-currency counterpart pairs MarginInitialQuoteCurrency with dto.QuoteCurrency and
    /// is also totalled through CurrencyValue.Aggregate.
    /// </summary>
    [GridCalculatedColumn("Init Margin (Quote)", AllowSort = true, VisibleByDefault = false, AggregatorType = typeof(CurrencyValue), AggregatorMethodName = nameof(CurrencyValue.Aggregate))]
    private static CurrencyValue MarginInitialQuoteCurrency(SWPositionDTO dto) => CurrencyValue.From(dto.QuoteCurrency, dto.MarginInitialQuoteCurrency);
}
