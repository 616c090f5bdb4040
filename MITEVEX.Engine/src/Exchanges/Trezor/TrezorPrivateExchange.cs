/*
 * Reads a Trezor wallet address's bitcoin balance through an authenticated POST to /balance and
 * pushes it to subscribed callbacks. A callback gets an immediate read when it is first added.
 * After that, a timer set up in Init refetches every ten minutes while any callback remains. With
 * no subscribers the timer ticks do nothing. Key validation is simply a successful balance read,
 * and Dispose stops the timer before the base cleanup runs.
 */
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Exchanges.Trezor
{
    /// <summary>
    /// A Trezor wallet's bitcoin address (the key's Id), whose balance the blockchain lookup service
    /// answers. It has no orders or trades; the balance is read on subscription and every ten minutes.
    /// </summary>
    public class TrezorPrivateExchange : PrivateExchangeBase
    {
        private const string BalanceEndpoint = "/balance";
        private static readonly TimeSpan BalanceRefreshInterval = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Callbacks are the keys, so an equal delegate is held only once; the bool value is never
        /// read.
        /// </summary>
        private readonly SWConcDictionary<Func<Trezor_Balance, Task>, bool> _balanceSubscribers = new SWConcDictionary<Func<Trezor_Balance, Task>, bool>();
        private Timer _balanceTimer;

        public TrezorPrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, MITEVEX.Engine.ServicePackages.IEngineExchangeServicePackage exchangeServicePackage, IEngineSubWay subWay, ISWFunnel sWFunnel)
            : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
        }

        public override async Task Init()
        {
            // The timer starts before the requestor is initialised, which is fine because the
            // first tick is a full interval away. The timer does not await the async lambda, so
            // UpdateBalance catches its own errors.
            _balanceTimer = new Timer(async _ => await UpdateBalance(), null, BalanceRefreshInterval, BalanceRefreshInterval);
            await Requestor.Init();
        }

        public async Task SubscribeToBalance(SWSubscribeType subscribeType, Func<Trezor_Balance, Task> callBack)
        {
            // Unsubscribe removes the callback and any other subscribe type adds it. Only a newly
            // added callback triggers an immediate read, so subscribing the same callback twice
            // sends no extra query.
            if (subscribeType == SWSubscribeType.Unsubscribe)
            {
                _balanceSubscribers.TryRemove(callBack, out _);
            }
            else if (_balanceSubscribers.TryAdd(callBack, true))
            {
                await UpdateBalance();
            }
        }

        /// <summary>
        /// The address's balance, in satoshis as the service gives it.
        /// </summary>
        public async Task<Trezor_Balance> GetBalance()
        {
            var query = await Requestor.Query<Trezor_Balance_Response>(new QueryParameters { EndPoint = BalanceEndpoint, Method = MITEVEX.Models.EngineModels.HttpMethod.Post, PerformAuthentication = true });
            // Only the first entry of the reply is used. A missing result, a missing list or an
            // empty list all end in InvalidDataException.
            var balance = query.Result?.Balances?.FirstOrDefault() ?? throw new InvalidDataException("The lookup service returned no balance for the address.");
            balance.AccountName = Requestor.Key.AccountName;
            return balance;
        }

        private async Task UpdateBalance()
        {
            // Skips the query when nobody is listening, which covers every timer tick before the
            // first subscribe and after the last unsubscribe.
            if (_balanceSubscribers.Count == 0)
            {
                return;
            }
            try
            {
                var balance = await GetBalance();
                // ToList takes a copy of the callbacks, so subscribing or unsubscribing during the
                // notification does not change who is called this round.
                await NotifyChanged(_balanceSubscribers.Keys.ToList(), balance);
            }
            catch (Exception e)
            {
                // Failures are logged rather than thrown, because both the timer and the subscribe
                // path call this; the next tick tries again.
                await Logger.Error(e, nameof(UpdateBalance));
            }
        }

        /// <summary>
        /// The address is valid when the service answers its balance.
        /// </summary>
        public override async Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            try
            {
                var balance = await GetBalance();
                return new SWApiKeyValidationResultInfo { Valid = true, Name = balance.Addr };
            }
            catch (Exception e)
            {
                // Uses the venue's own error message when the exception carries one, and otherwise
                // the exception's message.
                return new SWApiKeyValidationResultInfo { Valid = false, Error = (e as ExchangeException)?.ExchangeError?.ExchangeErrorMessage ?? e.Message };
            }
        }

        /// <summary>
        /// A wallet address has no trades.
        /// </summary>
        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            return Task.FromResult(new Dictionary<string, List<object>>());
        }

        public override void Dispose()
        {
            _balanceTimer?.Dispose();
            _balanceTimer = null;
            base.Dispose();
        }
    }
}
