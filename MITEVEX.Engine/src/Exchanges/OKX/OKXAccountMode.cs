/*
 * OKX account modes from Simple through PortfolioMargin; Simple is the default.
 */
namespace MITEVEX.Engine.Exchanges.OKX;

public enum OKXAccountMode
{
    Simple,
    SingleCurrencyMargin,
    MultiCurrencyMargin,
    PortfolioMargin
}
