/*
 * Instrument kinds split by settlement style: spot, inverse, linear and quanto, each as perp or
 * future, plus option.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum InstrumentKindSW
    {
        None = 0,
        Spot = 1,
        Inverse_Perp = 2,
        Inverse_Future = 3,
        Linear_Perp = 4,
        Linear_Future = 5,
        Quanto_Perp = 6,
        Quanto_Future = 7,
        Option = 8
    }
}
