using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.DTO.Public;

/// <summary>
/// A subscriber to order book deltas of one instrument, at most once per Frequency.
/// </summary>
public class SWOrderBookDeltasSubscription
{
    public SWOrderBookDeltasSubscription(Func<SWOrderBookUpdate, Task> callBack, ISWInstrument instrument, CurrencyType currencyType, OrderbookUpdateFrequency frequency)
    {
        CallBack = callBack;
        SymbolSW = instrument.SymbolSW;
        CurrencyType = currencyType;
        Frequency = frequency;
    }

    public Func<SWOrderBookUpdate, Task> CallBack { get; }
    public string SymbolSW { get; }
    public CurrencyType CurrencyType { get; }
    public OrderbookUpdateFrequency Frequency { get; }
}
