/*
 * Records one conversion of an amount from one currency to another: the amount put in, the amount
 * returned, and, per exchange, the set of rates used along the way. The effective rate is derived
 * from the two amounts, and SetToZero clears the object for reuse.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Utilities;
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.EngineModels;

public class CurrencyConversion
{
    public string                                                      From          { get; set; } = "";
    public string                                                      To            { get; set; } = "";
    public ExchangeName                                                ExchangeName  { get; set; }
    public ExchangeSite                                                ExchangeSite  { get; set; }
    public SWConcDictionary<ExchangeName, ConcurrentHashSet<ExchangeRate>> Path      = new();
    public decimal?                                                    Initialvalue  { get; set; }
    public decimal?                                                    ReturnedValue { get; set; }

    /// <summary>
    /// ReturnedValue divided by Initialvalue, e.g. 100 in and 250 back gives 2.5; null when
    /// Initialvalue is null or zero, which avoids dividing by zero, and also null when
    /// ReturnedValue is null.
    /// </summary>
    public decimal? ExchangeRate
    {
        get
        {
            if (Initialvalue is not null && Initialvalue != 0)
                return ReturnedValue / Initialvalue;
            return default;
        }
    }

    public void SetToZero()
    {
        From                                    = string.Empty;
        To                                      = string.Empty;
        ExchangeName                            = ExchangeName.None;
        // The site resets to Live, and Path is emptied in place rather than replaced.
        ExchangeSite                            = ExchangeSite.Live;
        Initialvalue                            = null;
        ReturnedValue                           = null;
        Path.Clear();
    }
}
