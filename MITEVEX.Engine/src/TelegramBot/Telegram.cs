/*
 * Mutable data holders with no logic, each carrying an exchange identity plus symbol, account or
 * currency strings for balances, positions, orders and favourites. Non-nullable string properties
 * have no initializer, so they stay null until a caller assigns them.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.TelegramBot;

/// <summary>
/// AccountID and AccountName may be null, while Exchange is an enum and holds its zero member when
/// never set.
/// </summary>
public class TelegramIxnorenKey
{
    public string? AccountID { get; set; }
    public string? AccountName { get; set; }
    public ExchangeName Exchange { get; set; }
}

public class TelegramFavourite
{
    public ExchangeName Exchange { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolExchange { get; set; }
}

public class TelegramBalance
{
    public ExchangeInstrumentKind ExchangeInstrumentKind { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string AccountName { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public string BaseCurrency { get; set; }
    /// <summary>
    /// BaseCurrency_NAV is always a number and defaults to 0, whereas UserCurrency_NAV is nullable,
    /// so a missing user-currency value stays distinct from zero.
    /// </summary>
    public decimal BaseCurrency_NAV { get; set; }
    public decimal? UserCurrency_NAV { get; set; }
    public string CoinGeckoSymbol { get; set; }
    public string Network { get; set; }
    public string BaseCurrencyToDisplay { get; set; }
    public string ExchangeInstrumentKindToDisplay { get; set; }
}

public class TelegramPosition
{
    public ExchangeSite ExchangeSite { get; set; }
    public ExchangeName ExchangeName { get; set; }
    public string SymbolExchange { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolDisplay { get; set; }
    public string QuoteCurrency { get; set; }
    /// <summary>
    /// QuantityExchange and EntryPriceQuoteCurrency are plain decimals that read 0 when unset,
    /// while mark price, liquidation percentages, PnL, user-currency quantities and leverage are
    /// nullable and may be absent.
    /// </summary>
    public decimal QuantityExchange { get; set; }
    public string QuantityExchangeUnit { get; set; }
    public decimal? EntryQuantityInCurrentUserCurrency { get; set; }
    public decimal EntryPriceQuoteCurrency { get; set; }
    public decimal? MarkPriceQuoteCurrency { get; set; }
    public decimal? LiquidationPercentageFromMark { get; set; }
    public decimal? UnrealisedPnLUserCurrency { get; set; }
    public decimal? AbsoluteLiquidationPercentageFromMark { get; set; }
    public decimal? AbsoluteEntryQuantityInCurrentUserCurrency { get; set; }
    public PositionSide PositionSide { get; set; }
    public MarginMode MarginMode { get; set; }
    public decimal? Leverage { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public int UniqueId { get; set; }
}

public class TelegramOrder
{
    public ExchangeName ExchangeName { get; set; }
    public ExchangeSite ExchangeSite { get; set; }
    public string SymbolExchange { get; set; }
    public string SymbolSW { get; set; }
    public string SymbolDisplay { get; set; }
    public string QuoteCurrency { get; set; }
    public decimal QuantityExchange { get; set; }
    public string QuantityExchangeUnit { get; set; }
    /// <summary>
    /// Price and FilledQuantity are nullable, so an order can be stored without either value.
    /// </summary>
    public decimal? Price { get; set; }
    public decimal? FilledQuantity { get; set; }
    public BuySell BuySell { get; set; }
    public bool IsActive { get; set; }
    /// <summary>
    /// As a nullable bool this has three distinct states, null, true and false, which callers must
    /// each handle.
    /// </summary>
    public bool? ExecutionAlgoOrder { get; set; }
    public OrderType OrderType { get; set; }
    public OrderSide OrderSide { get; set; }
    public string ApiKeyUniqueId { get; set; }
    public string OrderId { get; set; }
    public OrderCreationSource OrderCreationSource { get; set; }
}
