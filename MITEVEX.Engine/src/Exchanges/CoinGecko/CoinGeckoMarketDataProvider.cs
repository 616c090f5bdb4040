/*
 * Fetches CoinGecko's REST data through the shared requestor and turns the replies into the
 * engine's coin, price and candle models; every call goes out as an unauthenticated GET built by
 * Get. Init loads the vs currencies and starts a one-minute timer. The coin list is loaded lazily
 * the first time a market page or a price needs it, and it then names each price's base symbol.
 * Simple-price subscribers are kept per coin and vs currency pair. On each tick the timer gathers
 * the pairs that still have callbacks, asks for all of them in one request and gives each pair's
 * prices only to that pair's callbacks.
 */
using System.Globalization;
using System.Text.Json;
using MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Query;
using MITEVEX.Engine.Exchanges.CoinGecko.RestMessages.Response;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using HttpMethod = MITEVEX.Models.EngineModels.HttpMethod;

namespace MITEVEX.Engine.Exchanges.CoinGecko
{
    /// <summary>
    /// CoinGecko's REST data: its coins, vs currencies, fiat rates, market pages, search, simple
    /// prices and OHLC candles. CoinGecko has no stream, so subscribed prices are polled once a
    /// minute.
    /// </summary>
    public class CoinGeckoMarketDataProvider : MarketDataProviderBase
    {
        private static readonly TimeSpan SimplePricePollInterval = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Maps each coin id and vs currency pair to its callbacks; the keys are the callbacks, so
        /// the inner dictionary works as a concurrent set. A pair's inner set stays here after it
        /// empties, and polling skips empty sets.
        /// </summary>
        private readonly SWConcDictionary<(string CoinId, string VsCurrency), SWConcDictionary<Func<List<CoinGecko_SimplePrice>, Task>, bool>> _simplePriceSubscribers = new();
        /// <summary>
        /// Created by Init and cleared by Dispose.
        /// </summary>
        private Timer _simplePriceTimer;

        public CoinGeckoMarketDataProvider(IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        /// <summary>
        /// The listed coins by id, once UpdateCoins has run.
        /// </summary>
        public SWConcDictionary<string, CoinGecko_Coin> Coins { get; } = new();

        /// <summary>
        /// The currencies CoinGecko prices coins in, lower case ("usd", "eur", "btc").
        /// </summary>
        public List<string> VsCurrencies { get; private set; } = [];

        /// <summary>
        /// Keyed by the interval string CoinGecko takes; each entry also gives the engine interval
        /// that string stands for.
        /// </summary>
        public Dictionary<string, CoinGecko_CandleMapping> CandleMapping { get; } = new()
        {
            ["hourly"] = new CoinGecko_CandleMapping(Interval.OneHour, "hourly"),
            ["daily"] = new CoinGecko_CandleMapping(Interval.OneDay, "daily"),
        };

        public override async Task Init()
        {
            // The requestor must be initialised before the first Get below.
            await Requestor.Init();
            VsCurrencies = await Get<List<string>>("/simple/supported_vs_currencies");
            InvokeExchangeCurrenciesUpdated();
            InvokeExchangeInstrumentsUpdated();
            // The timer's first tick comes one interval after Init, not at once, so new
            // subscribers get their first price from SubscribeToSimplePrices instead.
            _simplePriceTimer = new Timer(async _ => await PollSimplePrices(), null, SimplePricePollInterval, SimplePricePollInterval);
        }

        private async Task<T> Get<T>(string endPoint, params (string Key, object Value)[] parameters)
        {
            var qp = new QueryParameters { EndPoint = endPoint, Method = HttpMethod.GET, PerformAuthentication = false };
            foreach (var (key, value) in parameters)
            {
                // Parameters are added in the order given, and that order is kept in the query.
                qp.Parameters.Add(key, value);
            }
            return (await Requestor.Query<T>(qp)).Result;
        }

        public async Task UpdateCoins()
        {
            var coins = await Get<List<CoinGecko_Coin>>("/coins/list");
            // Entries with an empty id are dropped, and when an id is listed twice the first entry
            // is kept, so ToDictionary cannot throw on a duplicate key.
            Coins.UpdateToOnly(coins.Where(c => !string.IsNullOrEmpty(c.Id)).GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First()));
        }

        /// <summary>
        /// The fiat currencies among the exchange rates: their code and name.
        /// </summary>
        public async Task<Dictionary<string, string>> GetFiatCurrencies()
        {
            var rates = await Get<CoinGecko_ExchangeRatesResponse>("/exchange_rates");
            // Rates are keyed by currency code, so the result maps a code such as "usd" to its
            // name; rates of any other type are left out.
            return rates.Rates.Where(r => r.Value.Type == "fiat").ToDictionary(r => r.Key, r => r.Value.Name);
        }

        /// <summary>
        /// A page of coins by market cap in US dollars (only the ids given, when any), and the
        /// number of listed coins.
        /// </summary>
        public async Task<(List<CoinGecko_MarketCoin> Coins, int Total)> GetMarketCoins(int page, int perPage, List<string> ids)
        {
            // Prices are always in US dollars and ordered by market cap, highest first.
            var parameters = new List<(string, object)> { ("vs_currency", "usd"), ("order", "market_cap_desc"), ("page", page), ("per_page", perPage) };
            // The test is false for both a null and an empty list, so neither adds a filter;
            // ["bitcoin","ethereum"] becomes ids=bitcoin,ethereum.
            if (ids?.Count > 0)
            {
                parameters.Add(("ids", string.Join(",", ids)));
            }
            var coins = await Get<List<CoinGecko_MarketCoin>>("/coins/markets", parameters.ToArray());
            // The total is the size of the full coin list, not of this page, so the list is loaded
            // here once if it has not been.
            if (Coins.IsEmpty)
            {
                await UpdateCoins();
            }
            return (coins, Coins.Count);
        }

        public async Task<List<CoinGecko_SearchCoin>> SearchCoins(string query)
        {
            return (await Get<CoinGecko_SearchResponse>("/search", ("query", query))).Coins;
        }

        /// <summary>
        /// The coins' prices in the vs currencies, one entry a pair that CoinGecko answers.
        /// </summary>
        public async Task<List<CoinGecko_SimplePrice>> GetSimplePrices(IEnumerable<string> coinIds, IEnumerable<string> vsCurrencies)
        {
            // Duplicate ids and currencies are removed before joining. The reply maps coin id to
            // vs currency to price, for example bitcoin → {usd, eur}, which the code below
            // flattens into one entry per coin and currency, two entries here.
            var prices = await Get<Dictionary<string, Dictionary<string, decimal>>>("/simple/price", ("ids", string.Join(",", coinIds.Distinct())), ("vs_currencies", string.Join(",", vsCurrencies.Distinct())));
            if (Coins.IsEmpty)
            {
                // The coin list supplies each price's base symbol.
                await UpdateCoins();
            }
            // A coin missing from the list keeps its id as its base symbol.
            return prices.SelectMany(coin => coin.Value.Select(price => new CoinGecko_SimplePrice
            {
                CoinId = coin.Key,
                BaseCurrencySymbol = Coins.TryGetValue(coin.Key, out var listed) ? listed.Symbol : coin.Key,
                QuoteCurrencySymbol = price.Key,
                Price = price.Value
            })).ToList();
        }

        public async Task<CoinGecko_SimplePrice> GetSimplePrice(string coinId, string vsCurrency)
        {
            // Throws when CoinGecko answers nothing for the pair, for example for an unknown coin
            // id.
            return (await GetSimplePrices([coinId], [vsCurrency])).FirstOrDefault()
                ?? throw new Exception($"CoinGecko returned no price for {coinId} in {vsCurrency}.");
        }

        /// <summary>
        /// The pair's price now and then once a minute, until the callback is unsubscribed.
        /// </summary>
        public async Task SubscribeToSimplePrices(string coinId, string vsCurrency, Func<List<CoinGecko_SimplePrice>, Task> callBack, SWSubscribeType subscribeType = SWSubscribeType.Subscribe)
        {
            // The pair's set is created even for an unsubscribe; an empty set costs nothing,
            // because polling skips it.
            var subscribers = _simplePriceSubscribers.GetOrAdd((coinId, vsCurrency), _ => new());
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                subscribers.TryRemove(callBack, out _);
                return;
            }
            // TryAdd is false for a callback already subscribed to this pair, so that callback
            // gets no second immediate price. A new callback gets a price right away, and if that
            // fetch fails the error reaches the caller while the callback stays registered.
            if (subscribers.TryAdd(callBack, true))
            {
                await callBack([await GetSimplePrice(coinId, vsCurrency)]);
            }
        }

        private async Task PollSimplePrices()
        {
            // Only pairs with at least one callback are polled, and ToList fixes that set before
            // the await.
            var pairs = _simplePriceSubscribers.Where(p => !p.Value.IsEmpty).Select(p => p.Key).ToList();
            if (pairs.Count == 0)
            {
                return;
            }
            try
            {
                // One request covers every pair by asking for every coin in every vs currency.
                // With (bitcoin, usd) and (ethereum, eur) it sends ids=bitcoin,ethereum and
                // vs_currencies=usd,eur and may get four prices, so each pair below keeps only its
                // own coin and currency.
                var prices = await GetSimplePrices(pairs.Select(p => p.CoinId), pairs.Select(p => p.VsCurrency));
                foreach (var pair in pairs)
                {
                    var pairPrices = prices.Where(p => p.CoinId == pair.CoinId && p.QuoteCurrencySymbol == pair.VsCurrency).ToList();
                    // The subscriber set is read again after the request, and its keys are copied,
                    // so a change during notification does not disturb the loop.
                    if (pairPrices.Count > 0 && _simplePriceSubscribers.TryGetValue(pair, out var subscribers))
                    {
                        await NotifyChanged(subscribers.Keys.ToList(), pairPrices);
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged rather than thrown, because the timer does not await its
                // callback; the next tick tries again.
                await Logger.Error(e, nameof(PollSimplePrices));
            }
        }

        /// <summary>
        /// The coin's OHLC candles in the vs currency over the period, at CoinGecko's interval.
        /// </summary>
        public async Task<List<MarketCandleDTO>> GetMarketCandles(string coinId, string vsCurrency, DateTime startDateTime, DateTime endDateTime, string coinGeckoInterval)
        {
            // Both times are taken as UTC whatever their Kind, so a local time is relabelled
            // rather than converted, and they are sent as Unix seconds. The vs currency is
            // lower-cased here and in the symbol.
            var rows = await Get<List<List<decimal>>>($"/coins/{coinId}/ohlc/range",
                ("vs_currency", vsCurrency.ToLowerInvariant()),
                ("from", new DateTimeOffset(DateTime.SpecifyKind(startDateTime, DateTimeKind.Utc)).ToUnixTimeSeconds()),
                ("to", new DateTimeOffset(DateTime.SpecifyKind(endDateTime, DateTimeKind.Utc)).ToUnixTimeSeconds()),
                ("interval", coinGeckoInterval));
            // Each row is [time in ms, open, high, low, close], and shorter rows are dropped. The
            // symbol joins the coin id and the currency, so bitcoin and usd give bitcoinusd. Every
            // candle is marked final.
            return rows.Where(r => r.Count >= 5).Select(r => new MarketCandleDTO
            {
                ExchangeName = WebService.Models.ExchangeName.CoinGecko,
                SymbolExchange = coinId + vsCurrency.ToLowerInvariant(),
                StartDateTimeUTC = DateTimeOffset.FromUnixTimeMilliseconds((long)r[0]).UtcDateTime,
                Open = r[1],
                High = r[2],
                Low = r[3],
                Close = r[4],
                Final = true
            }).ToList();
        }

        public override void Dispose()
        {
            // Stops the polling timer before the base is disposed.
            _simplePriceTimer?.Dispose();
            _simplePriceTimer = null;
            base.Dispose();
        }
    }
}
