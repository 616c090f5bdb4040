/*
 * Converts amounts between currencies for a custom-balance exchange, filling in a
 * CurrencyConversion's ReturnedValue and its Path of rates. ConvertCurrency first handles trivial
 * inputs. For a source listed in the bob's FromCoins, it looks up or fetches a direct price for
 * the From+To symbol and multiplies by it. A source found only among ToCurrencies is priced
 * through DefaultCurrency instead: two nested conversions are run, and their ratio gives the cross
 * rate. The nested conversions use CurrencyConversion objects rented from a pool shared by every
 * instance, and failed lookups log a warning and leave ReturnedValue unset.
 */
using ConcurrentCollections;
using MITEVEX.Engine.Exchanges.CurrencyConverters;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System.Collections.Concurrent;

namespace MITEVEX.Engine.Exchanges.CustomBalance
{
    public class CustomBalanceCurrencyConverter : ExchangeCurrencyConverter
    {
        /// <summary>
        /// Static, so every converter instance rents from and returns to the same pool; each pivot
        /// helper rents two objects per call and gives both back in its finally block.
        /// </summary>
        private static readonly CurrencyConversionPool _pool = new CurrencyConversionPool(100);

        /// <summary>
        /// Direct cast: a bob that is not a CustomBalanceBob throws InvalidCastException the first
        /// time this property is read.
        /// </summary>
        private CustomBalanceBob CustomBalanceBob => (CustomBalanceBob)Bob;

        /// <summary>
        /// Pivot currency for the cross-rate helpers; both of their legs convert one unit of it.
        /// </summary>
        protected override string DefaultCurrency => "BITCOIN";

        public CustomBalanceCurrencyConverter(IEngineBob bob, IEngineExchangeServicePackage exchangeServicePackage) :
            base(bob, exchangeServicePackage)
        {
        }

        /// <summary>
        /// Only marks the state as initialised; no prices or subscriptions are loaded here, so
        /// prices are looked up when a conversion asks for them.
        /// </summary>
        public override Task Init()
        {
            CurrencyConverterState = CurrencyConverterState.Initialised;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Wraps the arguments in a new CurrencyConversion and runs the in-place overload; the
        /// caller reads ReturnedValue, which stays null when no rate is found.
        /// </summary>
        public override async Task<CurrencyConversion> ConvertCurrency(string fromCurrency, string toCurrency, decimal? value,
            ExchangeName exchangeName, ExchangeSite site, int recursionLevel)
        {
            var conversion = new CurrencyConversion
            {
                From = fromCurrency,
                To = toCurrency,
                Initialvalue = value,
                ExchangeName = exchangeName,
                ExchangeSite = site
            };

            await ConvertCurrency(conversion, recursionLevel);

            return conversion;
        }

        public override async Task ConvertCurrency(CurrencyConversion conversion, int recursionLevel = 0)
        {
            var fromCurrency = conversion.From;
            var toCurrency = conversion.To;
            var value = conversion.Initialvalue;

            // Missing currencies or a null value return with ReturnedValue untouched, so callers
            // see null for such input.
            if (string.IsNullOrEmpty(fromCurrency) || string.IsNullOrEmpty(toCurrency) || value == null)
                return;

            // The zero and same-currency shortcuts run before EnsureInitialised, so they give a
            // result even when initialisation would fail.
            if (value.Value == 0)
            {
                conversion.ReturnedValue = 0;
                return;
            }

            if (fromCurrency == toCurrency)
            {
                conversion.ReturnedValue = value;
                return;
            }

            if (!await EnsureInitialised())
                return;

            var isFromCurrencyInCustomBalance = CustomBalanceBob.FromCoins.TryGetValue(fromCurrency, out _);
            var isToCurrencyInCustomBalance = CustomBalanceBob.ToCurrencies.TryGetValue(toCurrency, out var toCurrencyValue);

            // A source that is not a listed coin must be one of ToCurrencies, or the method warns
            // and stops; both branches below price it through the DefaultCurrency pivot rather
            // than a direct symbol.
            if (!isFromCurrencyInCustomBalance)
            {
                if (!CustomBalanceBob.ToCurrencies.TryGetValue(fromCurrency, out _))
                {
                    await _logger.LogWarningMessageOnce($"{GetType().Name} could not find FromCurrency to convert from {fromCurrency} on Exchange {conversion.ExchangeName}. Unknown FromCurrency in {GetType().Name}.");
                    return;
                }

                if (isToCurrencyInCustomBalance)
                {
                    await ConvertUsingFiatFromCurrencyAndKnownToCurrency(conversion, conversion.ExchangeName, conversion.ExchangeSite, recursionLevel);
                    return;
                }

                await ConvertUsingFiatFromCurrencyAndUnknownToCurrency(conversion, conversion.ExchangeName, conversion.ExchangeSite, recursionLevel);
                return;
            }

            // Example: From "ETH" with a To missing from ToCurrencies makes To "BTC" and the
            // symbol "ETHBTC", so the result is in BTC and conversion.To is changed for the caller
            // too.
            if (!isToCurrencyInCustomBalance)
            {
                conversion.To = "BTC";
                toCurrencyValue = "btc";
            }

            var symbolSW = conversion.From + conversion.To;

            CurrencyConverterPriceDTO ccp = null;

            // Price sources are tried in order: this converter's cache, then a subscription, then
            // the bob's cache, then a REST request; a failed subscribe is only logged so the later
            // lookups still run.
            if (!TryGetCurrencyConverterPrice(symbolSW, out var currencyConverterPrice))
            {
                try
                {
                    await CustomBalanceBob.SubscribeToCustomBalancePrice(fromCurrency, toCurrency);
                }
                catch (Exception e)
                {
                    await _logger.LogWarningMessageOnce($"{GetType().Name} caught an exception when subscribing to CurrencyConverterPrice for {symbolSW}. This CurrencyConverterPrice will most likely be stale. Please log a request with the Ixnoren support team. Exception Message: {e.Message}");
                }

                try
                {
                    if (!Bob.TryGetCurrencyConverterPrice(symbolSW, out ccp))
                        ccp = await Bob.GetCurrencyConverterPrice(symbolSW);
                }
                catch (Exception ex)
                {
                    await _logger.LogWarningMessageOnce($"{GetType().Name} caught an exception when making a rest request for a CurrencyConverterPrice for {symbolSW}. This CurrencyConverterPrice might not be available. ex.Message: {ex.Message}");
                }

                // No source produced a price, so ReturnedValue stays unset.
                if (ccp == null)
                {
                    await _logger.LogWarningMessageOnce($"{GetType().Name} could not find ExchangeRate to convert from {fromCurrency} to {toCurrency} from Exchange {conversion.ExchangeName}, missing price for {symbolSW}.");
                    return;
                }
            }
            else
            {
                ccp = currencyConverterPrice.GetDTO();
            }

            // Example: Initialvalue 2 and LastPrice 0.05 give ReturnedValue 0.1.
            conversion.ReturnedValue = conversion.Initialvalue * ccp.LastPrice;

            if (!conversion.Path.TryGetValue(Bob.ExchangeName, out var path))
            {
                path = new ConcurrentHashSet<ExchangeRate>();
                conversion.Path.TryAdd(ExchangeName.Ixnoren, path);
            }

            // Records the rate used, from the original source currency to the possibly rewritten
            // To.
            path.Add(new ExchangeRate(fromCurrency, conversion.To, ccp.LastPrice));
        }

        /// <summary>
        /// Cross rate through DefaultCurrency: the first leg gives To per pivot unit, the second
        /// gives From per pivot unit, and Initialvalue * first / second converts. Example: if one
        /// pivot unit is 50000 To and 40000 From, then 100 From becomes 100 * 50000 / 40000 = 125
        /// To. A null first leg, or a null or zero second leg, returns with ReturnedValue unset;
        /// finally returns both rented objects on every exit.
        /// </summary>
        private async Task ConvertUsingFiatFromCurrencyAndKnownToCurrency(CurrencyConversion conversion,
            ExchangeName exchangeName, ExchangeSite site, int recursionLevel)
        {
            var ftfc = _pool.Rent();
            var ftfc1 = _pool.Rent();
            try
            {
                ftfc.From = DefaultCurrency;
                ftfc.To = conversion.To;
                ftfc.Initialvalue = 1.0m;
                ftfc.ExchangeName = exchangeName;
                ftfc.ExchangeSite = site;

                await ConvertCurrency(ftfc, recursionLevel);

                if (ftfc.ReturnedValue == null)
                    return;

                ftfc1.From = DefaultCurrency;
                ftfc1.To = conversion.From;
                ftfc1.Initialvalue = 1.0m;
                ftfc1.ExchangeName = exchangeName;
                ftfc1.ExchangeSite = site;
                await ConvertCurrency(ftfc1, recursionLevel);

                if (ftfc1.ReturnedValue == null || ftfc1.ReturnedValue == 0)
                    return;

                conversion.ReturnedValue = conversion.Initialvalue * ftfc.ReturnedValue / ftfc1.ReturnedValue;

                // The first leg's rates already run in the pivot-to-target direction, so they are
                // copied unchanged and merged into the result's path under the same route key.
                foreach (var route in ftfc.Path.Keys)
                {
                    if (ftfc.Path.TryGetValue(route, out var path))
                    {
                        var noChangesToBeMadePath = new ConcurrentHashSet<ExchangeRate>(path.Select(r => new ExchangeRate(r.From, r.To, r.Rate)));
                        if (!conversion.Path.TryGetValue(route, out var existingPath))
                        {
                            conversion.Path.TryAdd(route, noChangesToBeMadePath);
                            continue;
                        }

                        existingPath.AddRange(noChangesToBeMadePath);
                    }
                }

                // The second leg ran pivot to source, so its rates are reversed by swapping From
                // and To and inverting the rate; for example, 40000 becomes 0.000025.
                foreach (var route in ftfc1.Path.Keys)
                {
                    if (ftfc1.Path.TryGetValue(route, out var path))
                    {
                        var simpleInversionPath = new ConcurrentHashSet<ExchangeRate>(path.Select(r => new ExchangeRate(r.To, r.From, 1.0m / r.Rate)));
                        if (!conversion.Path.TryGetValue(route, out var existingPath))
                        {
                            conversion.Path.TryAdd(route, simpleInversionPath);
                            continue;
                        }

                        existingPath.AddRange(simpleInversionPath);
                    }
                }
            }
            finally
            {
                _pool.Return(ftfc);
                _pool.Return(ftfc1);
            }
        }

        /// <summary>
        /// Runs the same two pivot legs, ratio and path merge as the known-target helper; it is
        /// reached when the source is a ToCurrencies entry and the target is not.
        /// </summary>
        private async Task ConvertUsingFiatFromCurrencyAndUnknownToCurrency(CurrencyConversion conversion,
            ExchangeName exchangeName, ExchangeSite site, int recursionLevel)
        {
            var ftfc = _pool.Rent();
            var ftfc1 = _pool.Rent();
            try
            {
                ftfc.From = DefaultCurrency;
                ftfc.To = conversion.To;
                ftfc.Initialvalue = 1.0m;
                ftfc.ExchangeName = exchangeName;
                ftfc.ExchangeSite = site;

                await ConvertCurrency(ftfc, recursionLevel);

                if (ftfc.ReturnedValue == null)
                    return;

                ftfc1.From = DefaultCurrency;
                ftfc1.To = conversion.From;
                ftfc1.Initialvalue = 1.0m;
                ftfc1.ExchangeName = exchangeName;
                ftfc1.ExchangeSite = site;
                await ConvertCurrency(ftfc1, recursionLevel);

                if (ftfc1.ReturnedValue == null || ftfc1.ReturnedValue == 0)
                    return;

                // Same ratio as the other helper: for example, 100 * 50000 / 40000 = 125.
                conversion.ReturnedValue = conversion.Initialvalue * ftfc.ReturnedValue / ftfc1.ReturnedValue;

                foreach (var route in ftfc.Path.Keys)
                {
                    if (ftfc.Path.TryGetValue(route, out var path))
                    {
                        var noChangesToBeMadePath = new ConcurrentHashSet<ExchangeRate>(path.Select(r => new ExchangeRate(r.From, r.To, r.Rate)));
                        if (!conversion.Path.TryGetValue(route, out var existingPath))
                        {
                            conversion.Path.TryAdd(route, noChangesToBeMadePath);
                            continue;
                        }

                        existingPath.AddRange(noChangesToBeMadePath);
                    }
                }

                // Reversed for the same reason as in the other helper, because this leg converted
                // pivot to source.
                foreach (var route in ftfc1.Path.Keys)
                {
                    if (ftfc1.Path.TryGetValue(route, out var path))
                    {
                        var simpleInversionPath = new ConcurrentHashSet<ExchangeRate>(path.Select(r => new ExchangeRate(r.To, r.From, 1.0m / r.Rate)));
                        if (!conversion.Path.TryGetValue(route, out var existingPath))
                        {
                            conversion.Path.TryAdd(route, simpleInversionPath);
                            continue;
                        }

                        existingPath.AddRange(simpleInversionPath);
                    }
                }
            }
            finally
            {
                _pool.Return(ftfc);
                _pool.Return(ftfc1);
            }
        }
    }
}
