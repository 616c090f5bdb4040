/*
 * Serves a custom-balance account's holdings from its key. The balances are kept as a serialized
 * list in the requestor key's CustomBalances string. GetBalances reads that list back.
 * RefreshBalances rebuilds it from the key file manager and pushes the result to every callback
 * registered through SubscribeToBalances.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Credentials;
using MITEVEX.Engine.ServicePackages;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Exchanges.CustomBalance
{
    using CustomBalance = MITEVEX.Models.EngineModels.CustomBalance;

    public class CustomBalancePrivateExchange : PrivateExchangeBase
    {
        private readonly KeyFileManager _keyFileManager;
        /// <summary>
        /// Only the keys are used, as the set of subscriber callbacks; the bool value carries no
        /// meaning.
        /// </summary>
        private readonly SWConcDictionary<Func<List<CustomBalance>, Task>, bool> _balanceSubscribers = new SWConcDictionary<Func<List<CustomBalance>, Task>, bool>();

        public CustomBalancePrivateExchange(IEngineBob bob, IEngineHttpRequestorBase requestor, IEngineExchangeServicePackage exchangeServicePackage,
            IEngineSubWay subWay, KeyFileManager keyFileManager, ISWFunnel sWFunnel) : base(bob, requestor, exchangeServicePackage, subWay, sWFunnel)
        {
            _keyFileManager = keyFileManager;
        }

        public override async Task Init()
        {
            await Requestor.Init();
        }

        public async Task SubscribeToBalances(SWSubscribeType subscribeType, Func<List<CustomBalance>, Task> callBack)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                // An update runs only when the callback was newly added, so a duplicate subscribe
                // does nothing; the update then notifies every subscriber, not just the new one.
                if (_balanceSubscribers.TryAdd(callBack, true))
                    await UpdateBalances();
            }
            else
            {
                _balanceSubscribers.TryRemove(callBack, out _);
            }
        }

        /// <summary>
        /// Errors from deserializing or from subscriber callbacks are logged and not rethrown, so
        /// subscribe and refresh do not fail because of them.
        /// </summary>
        private async Task UpdateBalances()
        {
            try
            {
                var balanceList = GetBalances();

                await NotifyChanges(_balanceSubscribers.Keys.ToList(), balanceList);
            }
            catch (Exception e)
            {
                await Logger.Error(e, nameof(UpdateBalances));
            }
        }

        public List<CustomBalance> GetBalances()
        {
            // A null or empty stored string, or a deserializer result of null, both yield an empty
            // list.
            if (string.IsNullOrEmpty(Requestor.Key.CustomBalances))
                return new List<CustomBalance>();

            return SWSerializer.Deserialize<List<CustomBalance>>(Requestor.Key.CustomBalances) ?? new List<CustomBalance>();
        }

        public async Task RefreshBalances()
        {
            var uniqueId = ((ApiKeyDTO)Requestor.Key).UniqueId;

            // SingleOrDefault throws if more than one key-file entry has this id on the
            // custom-balance exchange.
            var apiKeyInfo = _keyFileManager.GetApiKeyFullDTOs()
                .SingleOrDefault(x => x.UniqueId == uniqueId && x.ExchangeName == ExchangeName.CustomBalance);

            if (apiKeyInfo == null)
                throw new InvalidOperationException("The Custom Balance account could not be found in the loaded key file.");

            var customBalances = _keyFileManager.GetCustomBalances(uniqueId)
                .Select(x => new CustomBalance
                {
                    CustomBalanceId = x.CustomBalanceId,
                    CoinGeckoId = x.CoinGeckoId,
                    Symbol = x.Symbol,
                    Name = x.Name,
                    CoinBalance = x.CoinBalance,
                    Description = x.Description
                })
                .ToList();

            ((ApiKeyDTO)Requestor.Key).AccountName = apiKeyInfo.AccountName;

            // The balances are stored before UpdateBalances runs, because UpdateBalances rereads
            // them through GetBalances.
            Requestor.Key.CustomBalances = SWSerializer.Serialize(customBalances);

            await UpdateBalances();
        }

        /// <summary>
        /// Entered holdings have no trades.
        /// </summary>
        public override Task<Dictionary<string, List<object>>> GetHistoricalTrades(HistoricalTradesParams historicalTradesParams)
        {
            return Task.FromResult(new Dictionary<string, List<object>>());
        }

        /// <summary>
        /// Accepts every key as valid without any check.
        /// </summary>
        public override Task<SWApiKeyValidationResultInfo> ValidateApiKey(ValidationParameters validationParameter)
        {
            return Task.FromResult(new SWApiKeyValidationResultInfo { Valid = true });
        }
    }
}
