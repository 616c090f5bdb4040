namespace MITEVEX.Models.UIModels;

public enum TradeTicketType
{
  /// <summary>
  /// None is zero, the default value for an unset ticket type.
  /// </summary>
  None,

  Limit,
  Market,
  SmartTWAP,
  AdaptiveChase,
  LimitChase,
  WickCatcher,
  Iceberg,
  Scale,
  TimeSlice,
  POV,
  Swarm,

  QuickTrade,
  BusyBastard
}
