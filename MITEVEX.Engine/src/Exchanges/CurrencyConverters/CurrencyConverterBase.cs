/*
 * Shared base for currency converters. It holds the converter state, logger, service package and
 * default currency. EnsureInitialised decides from that state whether a caller may go ahead: it
 * either triggers Init or waits for initialisation already in progress. Dispose only clears the
 * two string-keyed dictionaries kept here.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.CurrencyConverters
{
    public abstract class CurrencyConverterBase : IDisposable
    {
        /// <summary>
        /// Nothing in this class changes the state. A waiter in the Initialising branch only
        /// succeeds once subclass code sets it to Initialised.
        /// </summary>
        public CurrencyConverterState CurrencyConverterState { get; protected set; }
        protected ILogger _logger;
        protected IEngineExchangeServicePackage _exchangeServicePackage;
        public abstract Task Init();
        /// <summary>
        /// Subclasses may override this; here it is "BTC".
        /// </summary>
        protected virtual string DefaultCurrency { get { return "BTC"; } }

        public virtual void Dispose()
        {
            _loggedDebuggingMessages.Clear();
            _loggedWarningMessages.Clear();
        }
        /// <summary>
        /// Uninitialised runs Init and returns true without rechecking the state afterwards.
        /// Initialising polls every 100 ms, up to 200 times (about 20 seconds), before giving up
        /// with false. Disposing and Disposed refuse with false.
        /// </summary>
        protected async Task<bool> EnsureInitialised()
        {
            switch (CurrencyConverterState)
            {
                case CurrencyConverterState.Initialised:
                    return true;
                case CurrencyConverterState.Uninitialised:
                    await Init();
                    return true;
                case CurrencyConverterState.Initialising:
                    //We should wait for initialisation to complete
                    for (int i = 0; i < 200; i++)
                    {
                        await Task.Delay(100);
                        if (CurrencyConverterState == CurrencyConverterState.Initialised)
                        {
                            return true;
                        }
                    }
                    if (CurrencyConverterState == CurrencyConverterState.Initialised)
                    {
                        return true;
                    }
                    return false;
                case CurrencyConverterState.Disposing:
                    return false;
                case CurrencyConverterState.Disposed:
                    return false;
            }
            // Reached only for state values that none of the cases cover.
            return false;
        }

        SWConcDictionary<string, bool> _loggedWarningMessages = new SWConcDictionary<string, bool>();
        SWConcDictionary<string, bool> _loggedDebuggingMessages = new SWConcDictionary<string, bool>();
    }
}
