/*
 * Orderbook column kinds and the stacked or dual layout choice.
 */
namespace MITEVEX.ViewModels.ViewModels.Orderbook;

public enum ColumnType
{
    Unknown,
    Price,
    Qty,
    Total
}

public enum OrderbookLayout
{
    Stacked,
    Dual,
}
