/*
 * Two matching bases, a record and a class, that give a derived user type a cache of
 * CurrencyConversion entries keyed by string, a dirty flag that starts true, and the time of the
 * last conversion.
 */
using MITEVEX.Engine.Utilities;

namespace MITEVEX.Models.EngineModels;

public abstract record CCUserRecord
{
    public SWConcDictionary<string, CurrencyConversion>    CurrencyConversions;
    public bool                                            IsDirtyForCurrencyConversion { get; set; } = true;
    public DateTime                                        LastCurrencyConversionTime { get; set; }

    /// <summary>
    /// The record builds its dictionary here, so every derived record starts with an empty,
    /// non-null cache.
    /// </summary>
    protected CCUserRecord() => CurrencyConversions = new SWConcDictionary<string, CurrencyConversion>();
}

public abstract class CCUser
{
    public DateTime                                        LastCurrencyConversionTime { get; set; }
    public SWConcDictionary<string, CurrencyConversion>    CurrencyConversions = new();
    public bool                                            IsDirtyForCurrencyConversion { get; set; } = true;
};
