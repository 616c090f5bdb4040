using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    public static class CurrencyConversionExtensions
    {
        /// <summary>
        /// Converts value and keeps the conversion under key, so the record shows how each of its
        /// figures was converted. A null value clears the entry and returns null.
        /// </summary>
        public static async Task<decimal?> CacheConversionAndReturnValue(this SWConcDictionary<string, CurrencyConversion> conversions, TheCurrencyConverter converter, string key, string fromCurrency, string toCurrency, decimal? value, ExchangeName exchangeName, ExchangeSite site)
        {
            if (value == null)
            {
                conversions.TryRemove(key, out _);
                return null;
            }
            var conversion = await converter.ConvertCurrency(fromCurrency, toCurrency, value, exchangeName, site);
            conversions[key] = conversion;
            return conversion.ReturnedValue;
        }

        /// <summary>
        /// Adds the rates to a conversion's path.
        /// </summary>
        public static void AddRange<T>(this ConcurrentCollections.ConcurrentHashSet<T> set, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                set.Add(item);
            }
        }
    }
}
