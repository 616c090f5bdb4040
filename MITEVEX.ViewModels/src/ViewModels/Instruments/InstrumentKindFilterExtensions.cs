/*
 * Maps an instrument kind onto a filter choice: All accepts every kind, Spot accepts both crypto
 * and fiat currency kinds, and any unlisted filter value accepts none.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.ViewModels.ViewModels.Instruments;

public static class InstrumentKindFilterExtensions
{
    public static bool IsInFilter(this InstrumentKind instrumentKind, InstrumentKindFilter filter) => filter switch
    {
        InstrumentKindFilter.All => true,

        InstrumentKindFilter.Perps => instrumentKind == InstrumentKind.PerpetualFuture,

        InstrumentKindFilter.Futures => instrumentKind == InstrumentKind.Future,

        InstrumentKindFilter.Spot => instrumentKind is InstrumentKind.CryptoCurrency or InstrumentKind.FiatCurrency,

        _ => false,
    };
}
