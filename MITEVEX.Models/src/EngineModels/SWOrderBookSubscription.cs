using MITEVEX.Models.DTO.Public;

namespace MITEVEX.Models.EngineModels;

/// <summary>
/// A subscriber to full order book snapshots of one instrument, with sizes in CurrencyType.
/// </summary>
public class SWOrderBookSubscription
{
    public SWOrderBookSubscription() { }

    public SWOrderBookSubscription(Func<OrderBookSnapshot, Task> callBack, ISWInstrument instrument, CurrencyType currencyType)
    {
        CallBack = callBack;
        SymbolSW = instrument.SymbolSW;
        CurrencyType = currencyType;
    }

    public Func<OrderBookSnapshot, Task> CallBack { get; set; }
    public string SymbolSW { get; set; }
    public CurrencyType CurrencyType { get; set; }
}
