/*
 * Returns the Fee for a short fee ID passed to GetFee.
 */
namespace MITEVEX.Engine.Exchanges.SimExchange.Matching;
public interface IFeeProvider
{
    Fee GetFee(short feeId);
}
