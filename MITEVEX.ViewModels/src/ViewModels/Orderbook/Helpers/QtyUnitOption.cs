/*
 * Pairs a quantity currency and its type, flagging the default choice.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Orderbook.Helpers
{
    public record class QtyUnitOption(string QtyCurrency, OrderbookQuantityCurrencyType CurrencyType, bool IsDefault);
}
