using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Tests;

/// <summary>
/// The simulated exchange's currency converter, as its bob holds it.
/// </summary>
[Collection(SubWayCollection.Name)]
public class ExchangeCurrencyConverterTests(SubWayFixture fixture)
{
    /// <summary>
    /// A currency no pair of the exchange reaches converts to nothing, and the pair is listed once
    /// among those reported not found (the Bobs dev tool's table).
    /// </summary>
    [Fact]
    public async Task A_conversion_with_no_route_has_no_value_and_is_listed_once_as_not_found()
    {
        var converter = (await fixture.GetSimExchangeBob()).ExchangeCurrencyConverter;

        var first = await converter.ConvertCurrency("NOSUCHCOIN", "USDT", 1m, ExchangeName.SimExchange, SubWayFixture.Site, 0);
        await converter.ConvertCurrency("NOSUCHCOIN", "USDT", 2m, ExchangeName.SimExchange, SubWayFixture.Site, 0);

        Assert.Null(first.ReturnedValue);
        Assert.Single(converter.GetCurrencyConverterAlreadyReportedExchangeRatesAsNotFoundForDebuggingOnly(), pair => pair.StartsWith("NOSUCHCOIN"));
    }
}
