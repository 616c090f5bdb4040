/*
 * Two ways to close a position, Market or Algo; Market is zero.
 */
namespace MITEVEX.Models.UIModels.PositionHelperModels;

public enum ClosePositionActionType
{
  Market,
  Algo,
}
