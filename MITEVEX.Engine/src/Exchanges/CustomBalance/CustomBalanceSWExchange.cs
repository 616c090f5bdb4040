/*
 * Exchange wrapper that exposes only custom balances, taken from a CustomBalancePrivateExchange.
 * The first balance subscription registers OnBalanceUpdate with the private exchange. Each update
 * then rebuilds the _balances dictionary from the full raw list, grouped by CustomBalanceId, and
 * raises removal and change notifications. Order placement is refused.
 */
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MITEVEX.Engine.Exchanges.CustomBalance
{
    public class CustomBalanceSWExchange : SWExchangeBase, ICustomBalanceSWExchange
    {
        public CustomBalanceSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel) : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {

        }

        /// <summary>
        /// Runs the shared initialisation first, then starts the slow-changing timer.
        /// </summary>
        protected override async Task Init_Internal()
        {
            await Init_Internal_Common();

            SetupSlowChangingTimer();
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds()
        {
            return new List<ExchangeInstrumentKind>() { ExchangeInstrumentKind.CustomBalance };

        }

        public override async Task SubscribeToBalanceDeltas(SWSubscribeType subscribeType, Func<SWBalanceNotification, Task> callBack, bool includeSnapshot = false)
        {
            // The caller's includeSnapshot value is not passed on; the base call always gets
            // false.
            await base.SubscribeToBalanceDeltas(subscribeType, callBack, includeSnapshot: false);

            try
            {
                // The semaphore together with the BalancesLoaded flag means only one caller
                // registers OnBalanceUpdate; later subscribers skip the registration.
                await _balancesSubscriptionSemaphore.WaitAsync();
                if (!_swExchangeInfo.BalancesLoaded)
                {
                    await _customBalancePrivateExchange.SubscribeToBalances(SWSubscribeType.MainProcess, OnBalanceUpdate);
                    // All four loaded flags are set together, because balances are the only data
                    // this subscription delivers.
                    _swExchangeInfo.BalancesLoaded = true;
                    _swExchangeInfo.PositionsLoaded = true;
                    _swExchangeInfo.OrdersLoaded = true;
                    _swExchangeInfo.FillsLoaded = true;
                    await NotifySWExchangeInfoChanged();
                }
            }
            finally { _balancesSubscriptionSemaphore.Release(); }
        }

        /// <summary>
        /// Each callback is treated as the complete set of balances. Example: keys {"1","2"} plus
        /// raw ids 1, 1, 3 → "2" is removed, "3" is created, and "1" becomes the sum of its two
        /// CoinBalance values.
        /// </summary>
        private async Task OnBalanceUpdate(List<MITEVEX.Models.EngineModels.CustomBalance> arg)
        {
            //Get the unique customBalanceId in the raw_balances
            HashSet<string> uniqueBalances = new HashSet<string>(arg.Select(x => x.CustomBalanceId.ToString()));

            //Remove any balances in balances list were they don't exist in the raw updates
            List<Models.Private.SWBalance> removedBalances = new List<Models.Private.SWBalance>();
            // The keys are copied with ToList before any removal, so the dictionary is not changed
            // while it is being enumerated.
            List<string> allKeys = _balances.Keys.Where(x => !uniqueBalances.Contains(x)).ToList();
            foreach (var key in allKeys)
            {
                if (_balances.TryRemove(key, out Models.Private.SWBalance toRemove))
                {
                    removedBalances.Add(toRemove);
                }
            }

            //Add entries into balances list were they must have been created
            foreach (string uniqueBalance in uniqueBalances)
            {
                if (!_balances.TryGetValue(uniqueBalance, out Models.Private.SWBalance balance))
                {
                    balance = GetNewSWBalance(uniqueBalance);
                    _balances.TryAdd(uniqueBalance, balance);
                }
                balance.AccountName = Key.AccountName;
                List<MITEVEX.Models.EngineModels.CustomBalance> rawUniqueBalances = arg.Where(x => x.CustomBalanceId.ToString() == uniqueBalance).ToList();
                // Reset before summing so that repeated updates do not add onto the previous
                // total.
                balance.BaseCurrency_WalletBalance = decimal.Zero;
                foreach (MITEVEX.Models.EngineModels.CustomBalance res in rawUniqueBalances)
                {
                    // The base currency is set from every raw entry in turn, so if one id has
                    // mixed symbols, the last entry's symbol wins.
                    SetBaseCurrencyOnSWBalance(balance, res.Symbol);
                    balance.SWDisplayBaseCurrency = balance.BaseCurrency;
                    balance.BaseCurrency_WalletBalance += res.CoinBalance;
                    // With no unrealised PnL, NAV and Available both equal the summed wallet
                    // balance.
                    balance.BaseCurrency_UPnl = decimal.Zero;
                    balance.BaseCurrency_NAV = balance.BaseCurrency_WalletBalance;
                    balance.BaseCurrency_Available = balance.BaseCurrency_WalletBalance;
                }
                balance.ExchangeInstrumentKind = ExchangeInstrumentKind.CustomBalance;
                balance.Tag = rawUniqueBalances;
                // Index 0 always exists, because every unique id was taken from arg itself.
                balance.CoinGeckoId = rawUniqueBalances[0].CoinGeckoId;
                balance.CoinGeckoSymbol = rawUniqueBalances[0].Symbol;
            }
            // Removals are announced before the general change notification.
            if (removedBalances.Count > 0)
            {
                await NotifyBalancesRemoved(removedBalances);
            }
            await NotifyBalancesChanged();
        }

        public List<MITEVEX.Models.EngineModels.CustomBalance> GetCustomBalances()
        {
            return _privateExchange.GetBalances();
        }

        public async Task RefreshCustomBalances()
        {
            await _privateExchange.RefreshBalances();
            // The key DTO is refreshed only after the private exchange has reloaded its balances.
            _swExchangeInfo.KeyDTO = Key.GetApiKeyDTO();
            await NotifySWExchangeInfoChanged();
        }

        protected override Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            // This wrapper supports no orders, so assigning a client id always throws.
            throw new NotSupportedException("Custom balances place no orders.");
        }

        /// <summary>
        /// Both properties cast PrivateExchange and throw InvalidCastException if it is a different
        /// type.
        /// </summary>
        private CustomBalancePrivateExchange _privateExchange => (CustomBalancePrivateExchange)PrivateExchange;
        private CustomBalancePrivateExchange _customBalancePrivateExchange => (CustomBalancePrivateExchange)PrivateExchange;
    }
}
