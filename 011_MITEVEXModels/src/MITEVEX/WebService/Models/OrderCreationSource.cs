using System;

namespace MITEVEX.WebService.Models;

/// <summary>
/// Each member is a distinct power of two; combine sources with bitwise OR.
/// </summary>
[Flags]
public enum OrderCreationSource : UInt64
{
  None = 0,

  Tester = 1,
  DMA = 2,
  QuickTrade = 4,
  AlgoManager = 8,
  HistoricAlgo = 16,
  Cli = 32,
  Automations = 64,
  Orders = 128,
  Positions = 256,
  API = 512,
  BotFather = 1024,

  DOM = 2048,
  AdaptiveChase = 4096,
  Iceberg = 8192,
  LimitChase = 16384,
  POV = 32768,
  Scale = 65536,
  SmartTWAP = 131072,
  /// <summary>
  /// The underscore is only a digit separator: 2^18.
  /// </summary>
  Swarm = 262_144,
  TheBusyBastard = 524288,
  TimeSlice = 1048576,
  WickCatcher = 2097152,
  Spreader = 4194304,
  BasketTrader = 8388608,

  Desktop = 16777216,
  Ixnoren = 33554432,
  TradingView = 67108864,
  Telegram = 134217728
}
