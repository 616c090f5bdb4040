/*
 * Instrument filter options: All, or only perps, futures or spot.
 */
namespace MITEVEX.ViewModels.ViewModels.Instruments;

public enum InstrumentKindFilter
{
    All,
    Perps,
    Futures,
    Spot
}
