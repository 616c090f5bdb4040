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
  BusyBastard,

  // Names other parts of the program give these values, and values only they use.
  MarketOrderTicket = Market,
  LimitOrder = Limit,
  TheBusyBastard = BusyBastard,
  PassiveLimitChase = LimitChase,
  SmartTWAPTicket = SmartTWAP,
  Quick = QuickTrade,
    SmartTwap = SmartTWAP,
  PercentOfVol = POV,
  Algo = 14,
  DMASmartLadder = 15,
  DMASmartStrike = 16,
  DMAScale = 17,
  DMAScaledStrike = 18,
  DMATwap = 19,
  DMASmartClip = 20,
  DMAManyVice = 21,
  DMATiltAlgo = 22,
  DMAVVWAP = 23,
  DMACustom = 24,
  Chase = 25,
  Time = 26
}
