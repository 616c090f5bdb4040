/*
 * Record holding a labelled position size whose value and currency form a display value, and whose
 * long or short direction comes from the position side.
 */
using MITEVEX.Models.EngineModels;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation;

public sealed record PositionSizeViewModelItem(int UniqueId, string Label, PositionSide PositionSide, decimal Value, string Currency)
{
    public CurrencyValueViewModelItem CurrencyValue { get; } = new CurrencyValueViewModelItem(Value, Currency);
    /// <summary>
    /// With BothSides, the sign of Value decides: 5 is long, -5 is short, and 0 makes IsLong and
    /// IsShort both false.
    /// </summary>
    public bool IsLong => ((PositionSide == PositionSide.Long) || (PositionSide == PositionSide.BothSides && Value > 0));
    public bool IsShort => ((PositionSide == PositionSide.Short) || (PositionSide == PositionSide.BothSides && Value < 0));
}
