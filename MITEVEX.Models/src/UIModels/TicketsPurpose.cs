namespace MITEVEX.Models.UIModels;

/// <summary>
/// Values are implicit from zero; inserting a member renumbers every later one.
/// </summary>
public enum TicketsPurpose
{
  DMA,
  AddAction,
  CloneAlgo,
  ClosePosition,

  // Names other parts of the program give these values, and values only they use.
  Order = 4,
  DeskTradingAlertRule = 5,
  SETTLE_ORDER = 6,
  EditAlgoOrder = 7,
  VisualFeedback = 8
}
