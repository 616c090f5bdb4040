using System.Globalization;
using MITEVEX.Engine.Exchanges.HyperLiquid;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// The figures HyperLiquid's book socket reads from a book price, which pick the subscription the
/// book belongs to.
/// </summary>
public class HyperLiquidBookTests
{
    [Fact]
    public void A_book_price_gives_the_same_figures_under_a_comma_decimal_culture()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
        try
        {
            Assert.Equal(5, HyperLiquidWebSocket.GetSignificantFiguresFromBook(1005.5m));
            Assert.Equal(4, HyperLiquidWebSocket.GetSignificantFiguresFromBook(0.1234m));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }
}
