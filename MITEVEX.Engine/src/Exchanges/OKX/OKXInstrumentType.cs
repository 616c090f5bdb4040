/*
 * OKX instrument types; NONE, member zero, is the default.
 */
namespace MITEVEX.Engine.Exchanges.OKX;

public enum OKXInstrumentType
{
    NONE, SPOT, MARGIN, FUTURES, SWAP, OPTION
}
