/*
 * Converts an amount between two currencies on a given exchange and site. Trivial cases are
 * answered here, and the rest are asked of that exchange's bob converter. The returned
 * CurrencyConversion always echoes the request, and its ReturnedValue stays null when no
 * conversion is found. For dollar-like currencies each equivalent pair is tried in turn, starting
 * with the codes as given, and the first result with a value is kept together with its Path.
 */
using MITEVEX.Engine.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    /// <summary>
    /// The engine's one currency converter. A conversion is made on the named exchange through its
    /// bob's converter. US dollars and the stablecoins count as one currency, so an amount in one of
    /// them converts through whichever of them the exchange lists.
    /// </summary>
    public class TheCurrencyConverter : CurrencyConverterBase, ITheCurrencyConverter
    {
        /// <summary>
        /// Appended to the stablecoins in Equivalents, so a stablecoin can fall back to plain USD.
        /// </summary>
        private const string UsDollar = "USD";
        /// <summary>
        /// Used on each conversion to find the bob for the requested exchange and site.
        /// </summary>
        private readonly SubWay _subWay;

        public TheCurrencyConverter(ILogger logger, SubWay subWay)
        {
            _logger = logger;
            _subWay = subWay;
        }

        /// <summary>
        /// Needs no setup; it only marks the converter ready.
        /// </summary>
        public override Task Init()
        {
            CurrencyConverterState = CurrencyConverterState.Initialised;
            return Task.CompletedTask;
        }

        public async Task<CurrencyConversion> ConvertCurrency(string fromCurrency, string toCurrency, decimal? value, ExchangeName exchangeName, ExchangeSite site)
        {
            // Filled with the inputs first, so every early return still reports what was asked.
            var conversion = new CurrencyConversion { From = fromCurrency, To = toCurrency, Initialvalue = value, ExchangeName = exchangeName, ExchangeSite = site };
            // Missing input returns with ReturnedValue left null.
            if (value == null || string.IsNullOrEmpty(fromCurrency) || string.IsNullOrEmpty(toCurrency))
            {
                return conversion;
            }
            // Identity cases return the value unchanged without touching an exchange: the same
            // code, a zero amount (0 of anything gives 0), or both sides dollar-like.
            if (fromCurrency == toCurrency || value == 0 || (IsDollar(fromCurrency) && IsDollar(toCurrency)))
            {
                conversion.ReturnedValue = value;
                return conversion;
            }
            // If initialisation fails the conversion comes back with no value.
            if (!await EnsureInitialised())
            {
                return conversion;
            }

            // An exchange whose bob has no converter cannot convert, so the result stays empty.
            var converter = (await _subWay.GetBobInternal(exchangeName, site)).ExchangeCurrencyConverter;
            if (converter == null)
            {
                return conversion;
            }
            // The loop over source equivalents is the outer one. From USD to BTC it tries USD→BTC
            // first, then each other stablecoin→BTC, and stops at the first attempt with a value.
            foreach (var from in Equivalents(fromCurrency))
            {
                foreach (var to in Equivalents(toCurrency))
                {
                    var attempt = await converter.ConvertCurrency(from, to, value, exchangeName, site, 0);
                    if (attempt.ReturnedValue != null)
                    {
                        conversion.ReturnedValue = attempt.ReturnedValue;
                        conversion.Path = attempt.Path;
                        return conversion;
                    }
                }
            }
            // Reached only when every pair failed, so ReturnedValue is null.
            return conversion;
        }

        /// <summary>
        /// USD is matched exactly, so "usd" does not count as a dollar.
        /// </summary>
        private static bool IsDollar(string currency) => currency == UsDollar || EngineStatics.StableCoins.Contains(currency);

        /// <summary>
        /// Yields the currency itself first. A dollar-like currency then yields every other one,
        /// with USD included, itself skipped so nothing repeats, and EURC left out. Any other
        /// currency yields only itself.
        /// </summary>
        private static IEnumerable<string> Equivalents(string currency)
        {
            yield return currency;
            if (IsDollar(currency))
            {
                foreach (var other in EngineStatics.StableCoins.Append(UsDollar).Where(c => c != currency && c != "EURC"))
                {
                    yield return other;
                }
            }
        }

        public override void Dispose()
        {
            CurrencyConverterState = CurrencyConverterState.Disposed;
            base.Dispose();
        }
    }
}
