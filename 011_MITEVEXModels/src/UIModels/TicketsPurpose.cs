namespace MITEVEX.Models.UIModels;

/// <summary>
/// Values are implicit from zero; inserting a member renumbers every later one.
/// </summary>
public enum TicketsPurpose
{
  DMA,
  AddAction,
  CloneAlgo,
  ClosePosition
}
