/*
 * Checks SWSerializer against exchange-style JSON: lower-case names and quoted numbers bind to a
 * typed model, and null members are dropped or kept depending on which serialize call is used. It
 * also checks that ExtractValue searches a parsed document for a property name.
 */
using System.Text.Json;
using MITEVEX.Core.Utilities;

namespace MITEVEX.Core.Utilities.Tests;

public class SWSerializerTests
{
    private class Ticker
    {
        public string Symbol { get; set; } = "";
        public decimal Price { get; set; }
        public decimal? Size { get; set; }
    }

    [Fact]
    public void Exchange_messages_read_quoted_numbers_and_any_name_case()
    {
        // "price" is a JSON string yet binds to the decimal Price, and the lower-case names match
        // the PascalCase properties.
        var ticker = SWSerializer.Deserialize<Ticker>("{\"symbol\":\"BTC\",\"price\":\"65000.5\"}")!;

        Assert.Equal("BTC", ticker.Symbol);
        Assert.Equal(65000.5m, ticker.Price);
        Assert.DoesNotContain("Size", SWSerializer.SerializeIgnoreNull(ticker));
        Assert.Contains("\"Size\":null", SWSerializer.Serialize(ticker));
    }

    [Fact]
    public void Extracted_values_are_found_depth_first_and_strings_come_back_unquoted()
    {
        using var document = JsonDocument.Parse("{\"channel\":\"candle\",\"data\":[{\"s\":\"BTC\",\"i\":\"1m\",\"n\":3}]}");

        // "s" sits in an object inside the "data" array, so the search goes into arrays, and the
        // number 3 comes back as the text "3".
        Assert.Equal("BTC", SWSerializer.ExtractValue(document.RootElement, "s"));
        Assert.Equal("3", SWSerializer.ExtractValue(document.RootElement, "n"));
        Assert.Null(SWSerializer.ExtractValue(document.RootElement, "user"));
    }
}
