/*
 * Holds the description strings for the symbol and currency columns as compile-time constants.
 * Because they are constants, they can be used wherever a constant expression is required, such as
 * attribute arguments.
 */
namespace MITEVEX.ViewModels.ViewModels.DataGrid;

public class DataGridColumnConstants
{
    public const string SymbolDescription = "A generalised symbol in Mivavia that has consistency across instruments and exchanges";
    public const string SymbolExchangeDescription = "The symbol of the instrument as reported by the exchange";
    public const string CurrencyBaseDescription = $"Base Currency";
    public const string CurrencyQuoteDescription = $"Quote Currency";
    public const string CurrencySettlementDescription = "Settlement Currency";
    public const string CurrencyUserDescription = $"User Currency";
}
