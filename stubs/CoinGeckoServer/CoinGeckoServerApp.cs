// Stand-in for CoinGecko's API (v3, under /api/v3), which MITEVEX.Engine's CoinGecko and
// custom-balance adapters call: the supported vs currencies, the coin list, market pages, simple
// prices, search and the exchange rates against bitcoin, all from the coins and prices it holds
// (CoinGeckoData.cs). It listens on 127.0.0.1 only; its port comes from --port or
// COINGECKO_SERVER_PORT, and 0 (the default) takes a free one. --price ID:SYMBOL:NAME:VS:PRICE
// (repeatable, comma separated) lists a coin at a price.
using System.Globalization;

namespace CoinGeckoServer;

public static class CoinGeckoServerApp
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var port = builder.Configuration["port"] ?? builder.Configuration["COINGECKO_SERVER_PORT"] ?? "0";
        builder.WebHost.UseUrls($"http://127.0.0.1:{int.Parse(port)}");
        builder.Services.AddSingleton<CoinGeckoData>();

        var app = builder.Build();
        var data = app.Services.GetRequiredService<CoinGeckoData>();
        foreach (var price in (builder.Configuration["price"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            if (price.Split(':') is [var id, var symbol, var name, var vs, var value])
                data.SetPrice(id, symbol, name, vs, decimal.Parse(value, CultureInfo.InvariantCulture));
        }
        app.Lifetime.ApplicationStarted.Register(() => app.Logger.LogInformation("CoinGecko stand-in listening on {Address}", string.Join(", ", app.Urls)));

        var api = app.MapGroup("/api/v3");
        api.MapGet("/simple/supported_vs_currencies", () => Results.Json(data.VsCurrencies()));

        api.MapGet("/coins/list", () => Results.Json(data.Coins().Select(c => new { id = c.Id, symbol = c.Symbol, name = c.Name })));

        // Coins priced in the vs currency, largest price first (this stand-in knows no market
        // caps), a page at a time; only the ids asked for, when any.
        api.MapGet("/coins/markets", (string vs_currency, string? ids, int? page, int? per_page) =>
        {
            var wanted = ids?.Split(',', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
            int size = per_page ?? 100;
            return Results.Json(data.Coins()
                .Where(c => wanted == null || wanted.Contains(c.Id))
                .Select(c => (Coin: c, Price: data.Price(c.Id, vs_currency)))
                .Where(c => c.Price != null)
                .OrderByDescending(c => c.Price)
                .Skip(((page ?? 1) - 1) * size).Take(size)
                .Select(c => new { id = c.Coin.Id, symbol = c.Coin.Symbol, name = c.Coin.Name, current_price = c.Price }));
        });

        api.MapGet("/simple/price", (string ids, string vs_currencies) =>
            Results.Json(ids.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(id => (Id: id, Prices: vs_currencies.Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Where(vs => data.Price(id, vs) != null).ToDictionary(vs => vs, vs => data.Price(id, vs)!.Value)))
                .Where(c => c.Prices.Count > 0)
                .ToDictionary(c => c.Id, c => c.Prices)));

        api.MapGet("/search", (string query) => Results.Json(new
        {
            coins = data.Coins().Where(c => c.Id.Contains(query, StringComparison.OrdinalIgnoreCase) || c.Symbol.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || c.Name.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(c => new { id = c.Id, symbol = c.Symbol, name = c.Name }),
        }));

        // Bitcoin's price in each vs currency; a vs currency that is a listed coin's symbol is crypto, any other fiat.
        api.MapGet("/exchange_rates", () =>
        {
            var symbols = data.Coins().Select(c => c.Symbol).ToHashSet();
            return Results.Json(new
            {
                rates = data.VsCurrencies().Where(vs => data.Price("bitcoin", vs) != null).ToDictionary(vs => vs, vs => new
                {
                    name = vs.ToUpperInvariant(), unit = vs.ToUpperInvariant(), value = data.Price("bitcoin", vs), type = symbols.Contains(vs) ? "crypto" : "fiat",
                }),
            });
        });
        return app;
    }
}
