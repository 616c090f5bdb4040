/*
 * Period of a future contract, from daily to yearly, with None (0) as the unset default.
 */
namespace MITEVEX.Models.EngineModels
{
    public enum FuturePeriodicity
    {
        None = 0,
        Daily = 1,
        Weekly = 2,
        Fortnightly = 3,
        Monthly = 4,
        Quarterly = 5,
        HalfYearly = 6,
        Yearly = 7
    }
}
