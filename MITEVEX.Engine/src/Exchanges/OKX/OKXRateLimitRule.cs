/*
 * OKX rate-limit keys: per IP, per user, or per user and instrument.
 */
namespace MITEVEX.Engine.Exchanges.OKX;

public enum OKXRateLimitRule
{
    IP, 
    UserID, 
    UserID_InstrumentID
}
