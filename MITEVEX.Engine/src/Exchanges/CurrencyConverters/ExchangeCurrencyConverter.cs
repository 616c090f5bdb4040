/*
 * Init seeds a graph of ExchangeRateNode entries from the bob's tradeable instruments and their
 * reported volumes, and TryAddSingleExchangeRateNode adds pairs that appear later. A conversion
 * settles its trivial cases, waits for the base's EnsureInitialised, asks FindRoute for a route,
 * then prices each hop through GetPrice, which prefers the bob's cache, subscribes once per
 * symbol, and falls back to a query. Price callbacks update node volumes in place, so later routes
 * shift toward busier pairs. Dispose undoes every subscription recorded in _priceSubscriptions
 * before clearing state.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    /// <summary>
    /// Converts amounts between the currencies of one exchange through its own pairs. The pairs
    /// form a graph; a conversion takes the shortest route, at most MaxRecursionLevel pairs long,
    /// preferring routes through higher-volume pairs, and multiplies the pairs' last prices.
    /// Prices come from the exchange's bob.
    /// </summary>
    public class ExchangeCurrencyConverter : CurrencyConverterBase
    {
        /// <summary>
        /// The hop limit shrinks with recursionLevel: level 0 allows 3 hops, level 2 allows 1, and
        /// any deeper level still allows 1.
        /// </summary>
        public const int MaxRecursionLevel = 3;

        /// <summary>
        /// Keyed by GetKey(base, quote); the nodes are shared, so volume updates reach the graph
        /// without reinsertion.
        /// </summary>
        protected SWConcDictionary<string, ExchangeRateNode> _exchangeRateNodes = new();
        /// <summary>
        /// Add returns false for a known symbol, which keeps each symbol to a single subscription.
        /// </summary>
        private readonly ConcurrentHashSet<string> _priceSubscriptions = new();
        /// <summary>
        /// Holds from|to keys whose missing route was already logged.
        /// </summary>
        private readonly ConcurrentHashSet<string> _exchangeRatesReportedAsNotFound = new();

        public IEngineBob Bob { get; }

        public ExchangeCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage)
        {
            Bob = bob;
            _exchangeServicePackage = exchangeServicePackage;
            _logger = exchangeServicePackage.Logger;
        }

        /// <summary>
        /// Builds the graph from every tradeable instrument's base and quote and takes the volumes
        /// the bob reports.
        /// </summary>
        public override async Task Init()
        {
            // The state reads Initialising until every node and volume is in place.
            CurrencyConverterState = CurrencyConverterState.Initialising;
            await CheckSWCurrencies();
            await CheckSWInstruments();

            // The graph is built in a fresh dictionary and applied with one UpdateToOnly call;
            // TryAdd keeps the first instrument for a repeated base and quote pair.
            var nodes = new SWConcDictionary<string, ExchangeRateNode>();
            foreach (var instrument in Bob.GetSWInstrumentsInternal().Where(i => i.SWInstrumentTradeable))
            {
                nodes.TryAdd(GetKey(instrument.BaseCurrency, instrument.QuoteCurrency), new ExchangeRateNode(instrument.BaseCurrency, instrument.QuoteCurrency, false));
            }
            _exchangeRateNodes.UpdateToOnly(nodes);

            // A null result from the bob means no volumes; a null or zero volume, or a pair
            // outside the graph, is skipped and the node keeps its current volume.
            foreach (var price in await Bob.TryGetAllCurrencyConverterPricesForVolumeMapping() ?? [])
            {
                if (price.BaseCurrency24HrVolume is decimal volume && volume != 0 && _exchangeRateNodes.TryGetValue(GetKey(price.BaseCurrency, price.QuoteCurrency), out var node))
                {
                    node.BaseCurrency24HrVolume = volume;
                }
            }
            CurrencyConverterState = CurrencyConverterState.Initialised;
        }

        /// <summary>
        /// Direction matters: "BTC|USD" and "USD|BTC" are different keys.
        /// </summary>
        protected static string GetKey(string baseCurrency, string quoteCurrency) => $"{baseCurrency}|{quoteCurrency}";

        /// <summary>
        /// Logs once when the bob has no currencies yet; conversions then rely on instruments.
        /// </summary>
        protected async Task CheckSWCurrencies()
        {
            if (Bob.GetSWCurrencies().Count == 0)
            {
                await _logger.LogDebugMessageOnce($"{GetType().Name} found no currencies on {Bob.ExchangeName}; conversions use its instruments only.", null);
            }
        }

        /// <summary>
        /// Warns once when the bob has no instruments, since nothing can be converted then.
        /// </summary>
        protected async Task CheckSWInstruments()
        {
            if (!Bob.HasSWInstruments)
            {
                await _logger.LogWarningMessageOnce($"{GetType().Name} found no instruments on {Bob.ExchangeName}; currency conversions on it will have no result.");
            }
        }

        /// <summary>
        /// Adds the pair of an instrument the bob learned about after Init, if it has none yet.
        /// </summary>
        public void TryAddSingleExchangeRateNode(SWInstrument swInstrument)
        {
            // Tradeable pairs with an empty currency are skipped; TryAdd leaves an existing node
            // and its volume untouched.
            if (swInstrument.SWInstrumentTradeable && !string.IsNullOrEmpty(swInstrument.BaseCurrency) && !string.IsNullOrEmpty(swInstrument.QuoteCurrency))
            {
                _exchangeRateNodes.TryAdd(GetKey(swInstrument.BaseCurrency, swInstrument.QuoteCurrency), new ExchangeRateNode(swInstrument.BaseCurrency, swInstrument.QuoteCurrency, false));
            }
        }

        /// <summary>
        /// The conversion is returned even when no route or price is found, with ReturnedValue left
        /// null.
        /// </summary>
        public virtual async Task<CurrencyConversion> ConvertCurrency(string fromCurrency, string toCurrency, decimal? value, ExchangeName exchangeName, ExchangeSite site, int recursionLevel)
        {
            var conversion = new CurrencyConversion
            {
                From = fromCurrency,
                To = toCurrency,
                Initialvalue = value,
                ExchangeName = exchangeName,
                ExchangeSite = site,
            };
            await ConvertCurrency(conversion, recursionLevel);
            return conversion;
        }

        /// <summary>
        /// Sets ReturnedValue, and the rates used under Path, when a route with known prices
        /// exists; otherwise leaves ReturnedValue null.
        /// </summary>
        public virtual async Task ConvertCurrency(CurrencyConversion conversion, int recursionLevel = 0)
        {
            // A missing currency or value ends the conversion without a result.
            if (string.IsNullOrEmpty(conversion.From) || string.IsNullOrEmpty(conversion.To) || conversion.Initialvalue == null)
            {
                return;
            }
            // Same currency or zero needs no rate, so the value passes through with no Path
            // entries and no initialisation check.
            if (conversion.From == conversion.To || conversion.Initialvalue == 0)
            {
                conversion.ReturnedValue = conversion.Initialvalue;
                return;
            }
            // If the base reports the converter is not initialised, the conversion has no result.
            if (!await EnsureInitialised())
            {
                return;
            }

            var route = FindRoute(conversion.From, conversion.To, Math.Max(1, MaxRecursionLevel - recursionLevel));
            if (route == null)
            {
                // Set.Add returns true only the first time, so each direction is logged at most
                // once.
                if (_exchangeRatesReportedAsNotFound.Add(GetKey(conversion.From, conversion.To)))
                {
                    await _logger.LogDebugMessageOnce($"No exchange rate from {conversion.From} to {conversion.To} on {Bob.ExchangeName}.", null);
                }
                return;
            }

            decimal value = conversion.Initialvalue.Value;
            var rates = new List<ExchangeRate>();
            foreach (var (node, forward) in route)
            {
                decimal? price = await GetPrice(node);
                // A missing or zero price abandons the whole route; rates are still held locally,
                // so neither ReturnedValue nor Path gets a partial result.
                if (price is not decimal p || p == 0)
                {
                    return;
                }
                // Going against a pair divides by its price: 100 USD through a BTC|USD pair priced
                // 50000 gives 100 × 1/50000 = 0.002 BTC.
                decimal rate = forward ? p : 1m / p;
                value *= rate;
                // Each rate is recorded in the direction it was travelled, with the currency
                // converted from first.
                rates.Add(forward ? new ExchangeRate(node.BaseCurrency, node.QuoteCurrency, rate) : new ExchangeRate(node.QuoteCurrency, node.BaseCurrency, rate));
            }

            conversion.ReturnedValue = value;
            // Path is keyed by exchange, so every rate this exchange used lands in one set.
            var path = conversion.Path.GetOrAdd(Bob.ExchangeName, _ => new ConcurrentHashSet<ExchangeRate>());
            foreach (var rate in rates)
            {
                path.Add(rate);
            }
        }

        /// <summary>
        /// The cached price of a pair, looked up by the symbol of the bob's instrument for it.
        /// </summary>
        protected bool TryGetCurrencyConverterPrice(string symbolSW, out CurrencyConverterPrice currencyConverterPrice)
        {
            // The out value is null whenever the method returns false, including when the bob
            // returns a null entry.
            currencyConverterPrice = null!;
            if (Bob.TryGetCurrencyConverterPrice(symbolSW, out var dto) && dto != null)
            {
                currencyConverterPrice = new CurrencyConverterPrice(dto);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Breadth-first search over the pairs; among routes of equal length the one whose weakest
        /// pair has the higher volume wins.
        /// </summary>
        private List<(ExchangeRateNode Node, bool Forward)>? FindRoute(string from, string to, int maxHops)
        {
            // Adjacency is rebuilt from the current nodes on every call, so pairs added after Init
            // are usable at once; each node yields one edge in each direction.
            var edges = new Dictionary<string, List<(ExchangeRateNode Node, bool Forward, string Next)>>();
            foreach (var node in _exchangeRateNodes.Values)
            {
                // IsInverse swaps which direction counts as forward; Init and
                // TryAddSingleExchangeRateNode only create nodes where it is false.
                bool forward = !node.IsInverse;
                Add(node.BaseCurrency, (node, forward, node.QuoteCurrency));
                Add(node.QuoteCurrency, (node, !forward, node.BaseCurrency));
            }

            // MinVolume starts at decimal.MaxValue so the first hop's volume becomes the route's
            // minimum.
            var frontier = new List<(string Currency, List<(ExchangeRateNode, bool)> Route, decimal MinVolume)> { (from, new(), decimal.MaxValue) };
            // A currency reached at an earlier depth is never entered again, so routes never loop.
            var visited = new HashSet<string> { from };
            for (int hop = 0; hop < maxHops && frontier.Count > 0; hop++)
            {
                // Keyed by target, so each hop keeps at most one route per currency.
                var next = new Dictionary<string, (string, List<(ExchangeRateNode, bool)>, decimal)>();
                foreach (var (currency, route, minVolume) in frontier)
                {
                    if (!edges.TryGetValue(currency, out var outgoing))
                    {
                        continue;
                    }
                    foreach (var (node, forward, target) in outgoing)
                    {
                        if (visited.Contains(target))
                        {
                            continue;
                        }
                        // A route's strength is its weakest pair: pairs with volumes 500 and 20
                        // give 20 and lose to pairs with 100 and 80, which give 80; on equal
                        // strength the route found first stays.
                        decimal volume = Math.Min(minVolume, node.BaseCurrency24HrVolume);
                        if (!next.TryGetValue(target, out var best) || volume > best.Item3)
                        {
                            next[target] = (target, route.Append((node, forward)).ToList(), volume);
                        }
                    }
                }
                // The target is checked only after a whole hop, so a shorter route always beats a
                // longer, busier one.
                if (next.TryGetValue(to, out var found))
                {
                    return found.Item2;
                }
                // Currencies are marked visited only after the hop, so routes of the same length
                // can still compete for a currency.
                foreach (var currency in next.Keys)
                {
                    visited.Add(currency);
                }
                frontier = next.Values.ToList();
            }
            return null;

            void Add(string currency, (ExchangeRateNode, bool, string) edge)
            {
                if (!edges.TryGetValue(currency, out var list))
                {
                    edges[currency] = list = new();
                }
                list.Add(edge);
            }
        }

        /// <summary>
        /// The pair's last price from the bob: its cache, kept fresh by a subscription made on first
        /// use, or else a REST query.
        /// </summary>
        private async Task<decimal?> GetPrice(ExchangeRateNode node)
        {
            // The first tradeable instrument matching the node's base and quote supplies the
            // price; with none, the hop has no price.
            var instrument = Bob.GetSWInstrumentsInternal().FirstOrDefault(i => i.BaseCurrency == node.BaseCurrency && i.QuoteCurrency == node.QuoteCurrency && i.SWInstrumentTradeable);
            if (instrument == null)
            {
                return null;
            }
            if (Bob.TryGetCurrencyConverterPrice(instrument.SymbolSW, out var cached) && cached?.LastPrice != null)
            {
                return cached.LastPrice;
            }
            // Only the first request for a symbol subscribes, and the cache is checked again at
            // once in case the subscription filled it.
            if (_priceSubscriptions.Add(instrument.SymbolSW))
            {
                await Bob.SubscribeToCurrencyConverterPrice(SWSubscribeType.Subscribe, instrument.SymbolSW, OnCurrencyConverterPrice);
                if (Bob.TryGetCurrencyConverterPrice(instrument.SymbolSW, out cached) && cached?.LastPrice != null)
                {
                    return cached.LastPrice;
                }
            }
            // Any later cache miss queries the bob on each call; only NotImplementedException is
            // turned into no price, and any other exception leaves the conversion.
            try
            {
                return (await Bob.GetCurrencyConverterPrice(instrument.SymbolSW))?.LastPrice;
            }
            catch (NotImplementedException)
            {
                return null;
            }
        }

        public List<ExchangeRateNode> GetCurrencyConverterExchangeRateNodesFromInternalDictionaryForDebuggingOnly() => _exchangeRateNodes.Values.ToList();

        public List<DisplayExchangeRateNode> GetCurrencyConverterDisplayExchangeRateNodesForDebuggingOnly()
        {
            var instruments = Bob.GetSWInstrumentsInternal().Where(i => i.SWInstrumentTradeable).ToList();
            return _exchangeRateNodes.Select(kvp => new DisplayExchangeRateNode(kvp.Key,
                instruments.FirstOrDefault(i => i.BaseCurrency == kvp.Value.BaseCurrency && i.QuoteCurrency == kvp.Value.QuoteCurrency)?.SymbolSW ?? "",
                kvp.Value.BaseCurrency, kvp.Value.QuoteCurrency, kvp.Value.IsInverse, kvp.Value.BaseCurrency24HrVolume)).ToList();
        }

        /// <summary>
        /// The from|to pairs a conversion found no route for, each logged once.
        /// </summary>
        public List<string> GetCurrencyConverterAlreadyReportedExchangeRatesAsNotFoundForDebuggingOnly() => _exchangeRatesReportedAsNotFound.ToList();

        /// <summary>
        /// Applies the same rule as Init: a null price, a zero or null volume, or a pair outside
        /// the graph changes nothing.
        /// </summary>
        private Task OnCurrencyConverterPrice(CurrencyConverterPrice price)
        {
            if (price?.BaseCurrency24HrVolume is decimal volume && volume != 0 && _exchangeRateNodes.TryGetValue(GetKey(price.BaseCurrency, price.QuoteCurrency), out var node))
            {
                node.BaseCurrency24HrVolume = volume;
            }
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            CurrencyConverterState = CurrencyConverterState.Disposing;
            // A copy of the set is iterated, and each unsubscribe is waited on synchronously
            // because Dispose is not async.
            foreach (var symbolSW in _priceSubscriptions.ToList())
            {
                try
                {
                    Bob.SubscribeToCurrencyConverterPrice(SWSubscribeType.Unsubscribe, symbolSW, OnCurrencyConverterPrice).GetAwaiter().GetResult();
                }
                catch (Exception)
                {
                    // The bob may already have dropped the instrument; nothing is left to undo.
                }
            }
            // Local state is cleared only after every unsubscribe has been attempted.
            _priceSubscriptions.Clear();
            _exchangeRatesReportedAsNotFound.Clear();
            _exchangeRateNodes.Clear();
            // The base's disposal runs before the state reads Disposed.
            base.Dispose();
            CurrencyConverterState = CurrencyConverterState.Disposed;
        }
    }
}
