/*
 * Kraken spot fee tier: a pair of volume and percentage fee.
 */
namespace MITEVEX.Engine.Exchanges.KrakenSpot;

public struct Fee
{
    public decimal Volume;
    public decimal PercentFee;
}
