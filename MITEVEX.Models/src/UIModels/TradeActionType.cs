/*
 * Kinds of trade action, including two variants that close a position.
 */
namespace MITEVEX.Models.UIModels;

public enum TradeActionType
{
  AlgoTradeAction,

  ClosePositionAlgoTradeAction,
  ClosePositionPlaceOrderTradeAction,

  PlaceOrderTradeAction,
}
