/*
 * Recycles CurrencyConversion objects through a thread-safe bag. Rent reuses a pooled instance
 * after calling SetToZero on it, or creates a new one when the bag is empty. Return keeps an
 * instance only while the bag is below the size cap.
 */
using MITEVEX.Models.EngineModels;
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    public class CurrencyConversionPool
    {
        private readonly int _maxPoolSize;
        private readonly ConcurrentBag<CurrencyConversion> _pool = new();

        public CurrencyConversionPool(int maxPoolSize = 100)
        {
            _maxPoolSize = maxPoolSize;
        }

        public CurrencyConversion Rent()
        {
            if (_pool.TryTake(out var conversion))
            {
                conversion.SetToZero();
                return conversion;
            }

            return new CurrencyConversion();
        }

        public void Return(CurrencyConversion conversion)
        {
            // Null is dropped. The count check and the Add are not atomic, so under concurrent
            // returns the cap is approximate.
            if (conversion != null && _pool.Count < _maxPoolSize)
            {
                _pool.Add(conversion);
            }
        }
    }
}
