/*
 * Gate.io trade status values, with EnumMember text for serialization. Numbering starts at 1, so
 * the default value 0 matches no named member.
 */
using System.Runtime.Serialization;

namespace MITEVEX.Engine.Exchanges.GateIO;

public enum TradeStatusEnum
{
    [EnumMember(Value = "untradable")]
    Untradable = 1,
    [EnumMember(Value = "buyable")]
    Buyable = 2,
    [EnumMember(Value = "sellable")]
    Sellable = 3,
    [EnumMember(Value = "tradable")]
    Tradable = 4
}
