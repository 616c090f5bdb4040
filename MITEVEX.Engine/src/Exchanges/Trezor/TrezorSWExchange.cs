/*
 * Presents a Trezor wallet as a spot-only account holding one BTC balance. Balance subscribers are
 * registered on the base class, and while balances are not yet loaded the call also hooks
 * OnBalance onto the private exchange's balance feed. Each balance that arrives is converted from
 * satoshis to BTC, written into the shared BTC entry and announced. The first balance also marks
 * balances, positions, orders and fills as loaded, since a wallet has nothing but the balance.
 */
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.Trezor
{
    /// <summary>
    /// A Trezor wallet as an account: one BTC balance, no orders, positions or fills.
    /// </summary>
    public class TrezorSWExchange : SWExchangeBase
    {
        private const decimal SatoshisPerBitcoin = 100_000_000m;

        /// <summary>
        /// Casts the base class's private exchange, which throws InvalidCastException if it is not
        /// a TrezorPrivateExchange.
        /// </summary>
        private TrezorPrivateExchange TrezorPrivateExchange => (TrezorPrivateExchange)PrivateExchange;

        public TrezorSWExchange(PrivateExchangeBase privateExchangeBase, ExchangeServicePackage exchangeServicePackage, SubWay subWay, ClassificationHelper classificationHelper, SWFunnel sWFunnel)
            : base(privateExchangeBase, exchangeServicePackage, subWay, classificationHelper, sWFunnel)
        {
        }

        protected override async Task Init_Internal()
        {
            await Init_Internal_Common();
            SetupSlowChangingTimer();
        }

        public override List<ExchangeInstrumentKind> SupportedExchangeInstrumentKinds() => [ExchangeInstrumentKind.Spot];

        public override async Task SubscribeToBalanceDeltas(SWSubscribeType subscribeType, Func<SWBalanceNotification, Task> callBack, bool includeSnapshot = false)
        {
            await base.SubscribeToBalanceDeltas(subscribeType, callBack, includeSnapshot);
            // The semaphore is held while the loaded flag is checked, so concurrent subscribers do
            // not both register. Once OnBalance has set the flag, later calls skip the hookup.
            await _balancesSubscriptionSemaphore.WaitAsync();
            try
            {
                if (!_swExchangeInfo.BalancesLoaded)
                {
                    await TrezorPrivateExchange.SubscribeToBalance(SWSubscribeType.MainProcess, OnBalance);
                }
            }
            finally { _balancesSubscriptionSemaphore.Release(); }
        }

        /// <summary>
        /// The wallet balance counts unconfirmed coins; only confirmed ones are available.
        /// </summary>
        private async Task OnBalance(Trezor_Balance trezorBalance)
        {
            if (!_balances.TryGetValue("BTC", out SWBalance balance))
            {
                balance = GetNewSWBalance("BTC");
                _balances.TryAdd("BTC", balance);
            }
            balance.AccountName = Key.AccountName;
            balance.ExchangeInstrumentKind = ExchangeInstrumentKind.Spot;
            SetBaseCurrencyOnSWBalance(balance, "BTC");
            balance.SWDisplayBaseCurrency = "BTC";
            // Converts satoshis to BTC. For example, a total of 150,000,000 becomes 1.5 BTC of
            // wallet balance, and a confirmed 120,000,000 gives 1.2 BTC available, leaving 0.3 BTC
            // unconfirmed.
            balance.BaseCurrency_WalletBalance = trezorBalance.Total / SatoshisPerBitcoin;
            // With no positions there is no unrealised profit, so net asset value equals the
            // wallet balance.
            balance.BaseCurrency_NAV = balance.BaseCurrency_WalletBalance;
            balance.BaseCurrency_Available = trezorBalance.Confirmed / SatoshisPerBitcoin;
            balance.BaseCurrency_UPnl = decimal.Zero;
            balance.Tag = trezorBalance;

            // Only the first balance raises the info-changed notification; every later balance
            // raises just the balance notification below.
            if (!_swExchangeInfo.BalancesLoaded)
            {
                _swExchangeInfo.BalancesLoaded = true;
                _swExchangeInfo.PositionsLoaded = true;
                _swExchangeInfo.OrdersLoaded = true;
                _swExchangeInfo.FillsLoaded = true;
                await NotifySWExchangeInfoChanged();
            }
            await NotifyBalancesChanged();
        }

        protected override Task AssignClientIdToOrder(SWPlaceOrder order, ExchangeInstrumentKind exchangeInstrumentKind, SWPlaceOrderFeedback sWPlaceOrderFeedback)
        {
            throw new NotSupportedException("A Trezor wallet places no orders.");
        }
    }
}
