/*
 * Builds and sends Bybit order placements and amendments, and works out which coin transfers are
 * possible between the main account, its sub-accounts and their wallets. Amendments first resolve
 * the stored order and its instrument, hand spot instruments to the base class, and send the rest
 * to the private API, reporting each outcome through ProvideTradingFeedback. The transfer path
 * fills a cache of coins per wallet pair once, refreshes sub-account balances into _subAccounts,
 * and then checks every cached wallet pair against main-to-sub, sub-to-main and sub-to-sub routes.
 * Every route found is added to a shared concurrent set. The transfer checks read _balances,
 * _subAccounts and _accountConfig, so they only give useful results after balances and the coin
 * cache are filled.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Models.Private;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.TradingFeedback;
using MITEVEX.Models.Logging;
using MITEVEX.WebService.Models;
using Enum = System.Enum;
using Guid = System.Guid;

namespace MITEVEX.Engine.Exchanges.Bybit
{
    public partial class BybitSWExchange : SWExchangeBase
    {
        /// <summary>
        /// Passes placement feedback to the cashier together with the instrument for the symbol.
        /// The cashier call runs whether or not the lookup succeeds, so swInstrument can be null at
        /// that point.
        /// </summary>
        private async Task LogOrderWithCashier(SWPlaceOrderFeedback orderPlacementFeedback, string symbolSW)
        {
            if (!Bob.TryGetSWInstrumentInternal(symbolSW, out SWInstrument? swInstrument))
                await Logger.Warn($"Unable to lookup SWInstrument from {symbolSW}. Order not logged");

            await _exchangeServicePackage.Cashier.NewOrderPlacementFeedback(orderPlacementFeedback, swInstrument);
        }

        /// <summary>
        /// Amends an existing order in place on Bybit for inverse and linear instruments. Every
        /// failure path sets TradeState.Failed, reports the feedback and returns it instead of
        /// throwing.
        /// </summary>
        public override async Task<SWTradeFeedback> AmendOrder(SWAmendOrder amendOrder)
        {
            SWNativeAmendOrderFeedback tf = BuildSWNativeAmendOrderFeedback(amendOrder);
            // Only orders already held in _orders can be amended, because the symbol and exchange
            // order id both come from the stored order.
            if (!_orders.TryGetValue(amendOrder.OrderId, out SWOrder? ogSWOrder))
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = "Order not available in Ixnoren on Exchange " + Key.ExchangeName + ".";
                await ProvideTradingFeedback(tf);
                return tf;
            }

            tf.SetOriginalOrder(ogSWOrder.GetDTO());

            if (!Bob.TryGetSWInstrumentInternal(ogSWOrder.SymbolSW, out SWInstrument? sWInstrument))
            {
                tf.TradeState = TradeState.Failed;
                tf.ErrorMessage = $"{Bob.ExchangeName.ToString()} could not look up SWInstrument from SymbolSW: {ogSWOrder.SymbolSW}";
                await ProvideTradingFeedback(tf);
                return tf;
            }

            // Spot amendments go through the base implementation, which does a cancel-replace, and
            // its result is returned directly without passing through the feedback calls below.
            if (sWInstrument.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot)
            {
                return (SWAmendOrderCancelReplaceFeedback)await base.AmendOrder(amendOrder);
            }

            Bybit_Order order = new()
            {
                Symbol = sWInstrument.SymbolExchange,
                OrderId = ogSWOrder.Id
            };

            // The sign is dropped because the side is not part of an amendment; for example, a
            // requested quantity of -3 is sent as 3. Fields left null are not changed.
            if (amendOrder.Quantity.HasValue)
                order.Quantity = Math.Abs(amendOrder.Quantity.Value);

            if (amendOrder.Price.HasValue)
                order.Price = amendOrder.Price.Value;

            try
            {
                // Bybit needs a category with the amend call. Any kind other than inverse or
                // linear throws here so that the catch below turns it into failed feedback.
                switch (sWInstrument.ExchangeInstrumentKind)
                {
                    case ExchangeInstrumentKind.Inverse:
                        order.Category = "inverse";
                        break;
                    case ExchangeInstrumentKind.Linear:
                        order.Category = "linear";
                        break;
                    default:
                        throw new ExchangeException(new ExchangeError { ExchangeErrorMessage = "Bybit does not support order amendment for ExchangeInstrumentKind " + sWInstrument.ExchangeInstrumentKind.ToString() + " yet. Please log a feature request." });
                }

                // The state is set before the request, so feedback reports an issued but
                // unconfirmed trade until the call returns or throws.
                tf.TradeState = TradeState.TradeIssuedNoConfirmationFromExchange;
                await _bybitPrivateExchange.AmendOrder(order);
            }
            catch (ExchangeException ex)
            {
                tf.TradeState = TradeState.Failed;
                tf.ExchangeFeedback = ex.ExchangeError.ToString();
                // The exchange error is always copied into ExchangeFeedback. The detailed error
                // fields, and the hint about unsupported categories, are only added when a message
                // is present.
                if (ex.ExchangeError.ExchangeErrorMessage != null)
                {
                    tf.PopulateFailedTradeFeedbackFromExchangeException(ex);

                    // Add some further info if the message indicates the reason for failure.
                    if (ex.ExchangeError.ExchangeErrorMessage.ToLower().Contains("illegal category"))
                        tf.ErrorMessage += $". This is because Bybit does not currently support order amendment for this instrument kind in UTA accounts. This may change in future.";
                }

                await ProvideTradingFeedback(tf);
                return tf;
            }

            tf.TradeState = TradeState.TradeIssuedWithSuccessfulAcknowledgmentFromExchange;
            await ProvideTradingFeedback(tf);
            return tf;
        }

        /// <summary>
        /// Maps a platform order onto a Bybit place-order request. The side comes from the sign of
        /// the quantity: -0.5 gives Sell with a quantity of 0.5, and 0 gives Buy.
        /// </summary>
        private async Task<Request.Bybit_PlaceOrder> CreateOrder(string category, SWPlaceOrder swOrder, SWInstrument swInstrument)
        {
            Request.Bybit_PlaceOrder order = new()
            {
                Category = category,
                Symbol = swInstrument.SymbolExchange,
                SyncHelper = swOrder.SyncHelper,
                Side = swOrder.Quantity < 0 ? Response.Bybit_Side.Sell : Response.Bybit_Side.Buy,
                OrderLinkId = swOrder.ClientOrderId,
            };

            // Set PositionIndex to 0 for UTA2 Inverse positions.
            if (_accountConfig.IsUnifiedAccount2 && swInstrument.ExchangeInstrumentKind == ExchangeInstrumentKind.Inverse)
            {
                // A UTA2 inverse order always uses position index 0, whatever its OrderSide.
                // Otherwise long sides use 1, short sides use 2, and any other side falls back to
                // 0.
                order.PositionIndex = "0";
            }
            // Bybit docs state:
            // In hedge mode, when placing an order, if the positionIdx parameter is not passed, one-way position will be used by default. 
            // To avoid ending up with one-way position, please pass in 1 or 2 for positionIdx.
            else if (swOrder.OrderSide == OrderSide.Long_Open || swOrder.OrderSide == OrderSide.Long_Close)
            {
                order.PositionIndex = "1";
            }
            else if (swOrder.OrderSide == OrderSide.Short_Open || swOrder.OrderSide == OrderSide.Short_Close)
            {
                order.PositionIndex = "2";
            }
            else
            {
                order.PositionIndex = "0"; // When value is ambiguous, we will use one way mode by default.
            }

            // ReduceOnly is only sent when it is true; otherwise the field is left unset.
            if (swOrder.ReduceOnly)
            {
                order.ReduceOnly = "true";
            }

            if (swOrder is SWPlaceLimitOrder limitOrder)
            {

                order.OrderType = Request.Bybit_Order_Type.Limit;

                // FOK and IOC map directly. A limit order with no time in force becomes PostOnly
                // or GTC depending on PostOnly, and any other value leaves TimeInForce unset.
                if (limitOrder.TimeInForce == TimeInForce.FOK)
                    order.TimeInForce = Request.Bybit_Time_In_Force.FOK.ToString();
                else if (limitOrder.TimeInForce == TimeInForce.IOC)
                    order.TimeInForce = Request.Bybit_Time_In_Force.IOC.ToString();
                else if (limitOrder.TimeInForce == TimeInForce.None)
                {
                    if (limitOrder.PostOnly)
                        order.TimeInForce = Request.Bybit_Time_In_Force.PostOnly.ToString();
                    else
                        order.TimeInForce = Request.Bybit_Time_In_Force.GTC.ToString();
                }

                order.Price = limitOrder.Price;
                order.Quantity = Math.Abs(swOrder.Quantity);
            }
            else
            {
                order.OrderType = Request.Bybit_Order_Type.Market;
                // Spot market buys are denominated in quote currency, so the base quantity is converted.
                order.Quantity = Math.Abs(swOrder.Quantity);

                // A spot market buy has its quantity replaced by the converted amount. For
                // example, buying 2 units of a base currency at a converted rate of 30 quote per
                // unit sends 60. The signed quantity is passed to the converter.
                if (swInstrument.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot && swOrder.BuySell == BuySell.Buy)
                {
                    decimal? convertedQuantity = (await _exchangeServicePackage.TheCurrencyConverter.ConvertCurrency(swInstrument.BaseCurrency, swInstrument.QuoteCurrency, swOrder.Quantity, ExchangeName.Bybit, PrivateExchange.Requestor.Key.Site)).ReturnedValue;

                    // A failed conversion throws here, so no request is built for that order.
                    if (convertedQuantity == null)
                        throw new Exception($"Unable to convert from base to quote currency for a Bybit Spot trade in symbolExchange {swInstrument.SymbolExchange}");
                    order.Quantity = convertedQuantity.Value;
                }
            }

            return order;
        }

        /// <summary>
        /// Builds the request and sends it in one step, returning Bybit's raw response without any
        /// feedback handling.
        /// </summary>
        private async Task<Response.Bybit_PlaceOrCancelOrder_Response> CreateAndPlaceOrder(string category, SWPlaceOrder swOrder, SWInstrument swInstrument)
        {
            var order = await CreateOrder(category, swOrder, swInstrument);
            return await _bybitPrivateExchange.PlaceOrder(order);
        }

        /// <summary>
        /// Checks that a placed order has reached the local order store. The check uses the
        /// realtime query and updater that match the instrument kind. Unhandled kinds are logged
        /// and reported as true.
        /// </summary>
        protected async Task<bool> EnsureThisOrderIsAddedToOrders(SWEnsureOrderAddedInfo eoai)
        {
            try
            {
                switch (eoai.ExchangeInstrumentKind)
                {
                    case ExchangeInstrumentKind.Inverse:
                        return await EnsureThisOrderIsAddedToSWOrders(eoai, _bybitPrivateExchange.QueryInverseOrderRealtime, UpdateInverseOrders);
                    case ExchangeInstrumentKind.Spot:
                        return await EnsureThisOrderIsAddedToSWOrders(eoai, _bybitPrivateExchange.QuerySpotOrderRealtime, UpdateSpotOrders);
                    case ExchangeInstrumentKind.Linear:
                        return await EnsureThisOrderIsAddedToSWOrders(eoai, _bybitPrivateExchange.QueryLinearOrderRealtime, UpdateLinearOrders);
                    default:
                        await Logger.Warn($"{PrivateExchange.ExchangeName.ToString()} EnsureThisOrderIsAddedToSWOrders received a request for ExchangeInstrumentKind {eoai.ExchangeInstrumentKind.ToString()} that is doesn't handle. Please send logs for a developer to fix this.");
                        return true;
                }
            }
            catch (Exception ex)
            {
                // When an error occurs, the order is flagged to be recovered by reconciliation,
                // and false tells the caller the check did not complete.
                await Logger.Error(ex, nameof(EnsureThisOrderIsAddedToOrders));
                await EnsureThisOrderIsBroughtBackDuringRecon(eoai);
                return false;
            }
        }

        /// <summary>
        /// Fills the cache of transferable coins per wallet pair. It only runs when transfers are
        /// authorised and the cache is empty.
        /// </summary>
        private async Task UpdateTransferableCoinsIfNecessary()
        {
            if (_accountConfig.IsAuthorisedForAccountTransfers && _accountConfig.TransferableAccountsAndCoins.Count == 0)
            {
                HashSet<Response.Bybit_AccountType> accountTypes = new()
                {
                    Response.Bybit_AccountType.FUND,
                    Response.Bybit_AccountType.UNIFIED,
                    Response.Bybit_AccountType.CONTRACT,
                    Response.Bybit_AccountType.SPOT,
                };

                // Builds every ordered pair of two different wallet types. With four types this
                // gives 4 × 3 = 12 pairs, and FUND→SPOT and SPOT→FUND are separate pairs.
                var permissibleTransfers = accountTypes.SelectMany((x, i) => accountTypes.Where((y, j) => i != j).Select(y => (x, y))).ToList();

                List<Task<HashSet<string>>> tasks = new();
                // Tasks are added in the same order as permissibleTransfers, so tasks[i] always
                // answers permissibleTransfers[i] in the loop below.
                permissibleTransfers.ForEach(transfer =>
                {
                    tasks.Add(_bybitPrivateExchange.GetTransferableCoins(transfer.Item1.ToString(), transfer.Item2.ToString()));
                });

                try
                {
                    // A failed request is logged and does not stop the others. Only tasks that
                    // completed successfully are read below.
                    await Task.WhenAll(tasks).WithAggregatedExceptions();
                }
                catch (Exception ex)
                {
                    await Logger.Error(ex, nameof(UpdateTransferableCoinsIfNecessary));
                }

                for (int i = 0; i < tasks.Count; i++)
                {
                    if (tasks[i].IsCompletedSuccessfully)
                    {
                        if (tasks[i].Result.Count > 0)
                        {
                            _accountConfig.TransferableAccountsAndCoins[(permissibleTransfers[i].Item1, permissibleTransfers[i].Item2)] = tasks[i].Result;
                        }

                        // The API returns a count of 0 when the coins are unspecified but it's save to say is possible for all available base coins          
                        else if (tasks[i].Result.Count == 0)
                        {
                            // An empty result for a pair involving SPOT is taken to mean all spot
                            // base currencies. An empty result for any other pair stores nothing.
                            if (permissibleTransfers[i].Item1 == Response.Bybit_AccountType.SPOT || permissibleTransfers[i].Item2 == Response.Bybit_AccountType.SPOT)
                            {
                                // This is the pragmatic approach. It is technically possible though that a coin is avaialble for spot but not in linear eg
                                _accountConfig.TransferableAccountsAndCoins[(permissibleTransfers[i].Item1, permissibleTransfers[i].Item2)] = this.Bob.GetSWInstruments()
                                    .Where(i => i.ExchangeInstrumentKind == ExchangeInstrumentKind.Spot)
                                    .Select(s => s.BaseCurrency)
                                    .ToHashSet();
                            }
                        }
                    }
                }

                // Adds a same-type entry for each wallet type, holding the union of coins from
                // every pair that includes that type. These four entries are always written, so
                // the cache is not empty afterwards and later calls skip the whole method.
                foreach (var accountType in accountTypes)
                {
                    var allAvailableCoinsForType = _accountConfig.TransferableAccountsAndCoins
                        .Where(i => i.Key.Item1 == accountType || i.Key.Item2 == accountType)
                        .SelectMany(i => i.Value)
                        .ToHashSet();

                    _accountConfig.TransferableAccountsAndCoins[(accountType, accountType)] = allAvailableCoinsForType;
                }
            }
        }

        /// <summary>
        /// Registers each Bybit sub-member in _subAccounts and refreshes its wallet balances. The
        /// sub-account is added before any balance is queried, so it exists even if a later query
        /// throws.
        /// </summary>
        private async Task QuerySubaccountBalancesAndUpdate()
        {
            var registeredSubAccounts = (await _bybitPrivateExchange.QuerySubMembers()).SubMembers;
            foreach (var account in registeredSubAccounts)
            {
                // Whether a sub-account counts as unified is taken from the main account's
                // configuration, not queried per sub-account.
                bool isUnified = _accountConfig.IsClassicAccount ? false : true;
                // We will consistently use a combo for AccountName so that we can distinguish unregistered accounts with same name as registered accounts.
                string accountName = account.Username + " | " + account.Uid;

                if (!_subAccounts.ContainsKey(accountName))
                {
                    SWSubAccount swSubAccount = new();
                    swSubAccount.AccountName = accountName;
                    // Balances won't return without account id.
                    swSubAccount.AccountId = account.Uid.ToString();
                    swSubAccount.IsUnified = isUnified;
                    _subAccounts.TryAdd(accountName, swSubAccount);
                }

                List<Response.Bybit_CoinBalance_Response> results = new();
                // The FUND wallet is queried for every sub-account.
                var spotResult = await _bybitPrivateExchange.QueryAccountCoinsBalance(account.Uid, Response.Bybit_AccountType.FUND.ToString(), null);
                results.Add(spotResult.Result);

                // The CONTRACT wallet is only tried outside UTA2, and a failed query leaves just
                // the other wallets in the results.
                if (!_accountConfig.IsUnifiedAccount2)
                {
                    try
                    {
                        var instrumentResult = await _bybitPrivateExchange.QueryAccountCoinsBalance(account.Uid, Response.Bybit_AccountType.CONTRACT.ToString(), null);
                        results.Add(instrumentResult.Result);
                    }
                    catch
                    {
                        // We need to wrap because UTA1 account doesn't have CONTRACT wallet but there is no way to tell this via any other API call unfortunately.
                        await Logger.LogDebugMessageOnce($"We do not currently have a way to tell between UTA1 and UTA2 for subaccounts so we try get CONTRACT wallet and if it fails we ignore");
                    }
                }

                // The SPOT wallet is only queried for classic, non-unified accounts.
                if (!isUnified)
                {
                    var classicResult = await _bybitPrivateExchange.QueryAccountCoinsBalance(account.Uid, Response.Bybit_AccountType.SPOT.ToString(), null);
                    results.Add(classicResult.Result);
                }

                // Bybit results do not carry the combined name, so it is stamped on each result
                // here; UpdateSubaccountBalances uses it as the _subAccounts key.
                results.ForEach(r => r.AccountName = accountName);
                await UpdateSubaccountBalances(results, isUnified);
            }
        }

        /// <summary>
        /// Writes Bybit wallet balances into each sub-account's SWBalance entries, one entry per
        /// instrument kind and coin.
        /// </summary>
        private async Task UpdateSubaccountBalances(List<Response.Bybit_CoinBalance_Response> bybitCoinBalances, bool isUnified)
        {
            foreach (var accountBalances in bybitCoinBalances)
            {
                // A sub-account missing from _subAccounts is created from the response, using
                // MemberId as its id.
                if (!_subAccounts.TryGetValue(accountBalances.AccountName, out SWSubAccount? swSubAccount))
                {
                    swSubAccount = new();
                    swSubAccount.AccountName = accountBalances.AccountName;
                    swSubAccount.AccountId = accountBalances.MemberId;
                    swSubAccount.IsUnified = isUnified;
                    _subAccounts.TryAdd(accountBalances.AccountName, swSubAccount);
                }

                // The wallet type is turned into an instrument kind through the unified or classic
                // mapping. This kind becomes part of the balance key, so the same coin in two
                // wallets gives two entries.
                var accountTypeToEikMapping = isUnified ? _accountConfig.UnifiedBybitAccountTypeToEikMapping : _accountConfig.ClassicBybitAccountTypeToEikMapping;
                var exchangeInstrumentKind = accountTypeToEikMapping[accountBalances.AccountType];

                foreach (var balance in accountBalances.Balances)
                {
                    var key = GetBalanceKey(exchangeInstrumentKind, balance.Coin);

                    // A new balance has its currency and display currency set up before it is
                    // added. An existing balance only has its amounts refreshed.
                    if (!swSubAccount.Balances.TryGetValue(key, out SWBalance? newBalance))
                    {
                        newBalance = GetNewSWBalance(key);
                        SetBaseCurrencyOnSWBalance(newBalance, balance.Coin);
                        await SetSWBalanceDisplayBaseCurrency(newBalance, false);
                        newBalance.ExchangeInstrumentKind = exchangeInstrumentKind;
                        swSubAccount.Balances.TryAdd(key, newBalance);
                    }

                    newBalance.Tag = balance;
                    // Null amounts become 0. The transferable balance is used as the available
                    // amount.
                    newBalance.BaseCurrency_WalletBalance = balance.WalletBalance ?? 0;
                    newBalance.BaseCurrency_Available = balance.TransferBalance ?? 0;
                }
            }
        }

        /// <summary>
        /// Goes through every cached wallet pair, including the same-type pairs, and collects
        /// main/sub and sub/sub transfer routes into the shared set.
        /// </summary>
        private async Task ProcessAllTransferCombinations(ConcurrentCollections.ConcurrentHashSet<SupportedAccountTransfer> supportedAccountTransfers, HashSet<(string, string)> accountCombinations)
        {
            foreach ((Response.Bybit_AccountType, Response.Bybit_AccountType) walletCombo in _accountConfig.TransferableAccountsAndCoins.Keys)
            {
                var transferableCoins = _accountConfig.TransferableAccountsAndCoins[walletCombo];

                // Bybit only supports transfers directly from the main account (excluding same account combos)
                // Therefore we need to categorize whether we are transfering directly from main or to/from sub accounts.
                ProcessMainToSubTransfers(supportedAccountTransfers, walletCombo, transferableCoins);
                await ProcessSubToSubTransfers(supportedAccountTransfers, walletCombo, transferableCoins, accountCombinations);
            }
        }

        private void ProcessMainToSubTransfers(ConcurrentCollections.ConcurrentHashSet<SupportedAccountTransfer> supportedAccountTransfers, (Response.Bybit_AccountType, Response.Bybit_AccountType) walletCombo, HashSet<string> transferableCoins)
        {
            // The source wallet kind is resolved with the main account's mapping, which is unified
            // unless the account is classic. Wallet types with no mapping produce no main-account
            // routes for this pair.
            var mainAccountToInstrumentMapping = _accountConfig.GetAccountTypeToEikMapping(!_accountConfig.IsClassicAccount);
            foreach (var account in _subAccounts.Values)
            {
                if (mainAccountToInstrumentMapping.TryGetValue(walletCombo.Item1, out ExchangeInstrumentKind mainFromInstrumentKind))
                {
                    ProcessMainToSubTransfer(supportedAccountTransfers, account, walletCombo, mainFromInstrumentKind, transferableCoins);
                    ProcessSubToMainTransfer(supportedAccountTransfers, account, walletCombo, transferableCoins);
                }
            }
        }

        /// <summary>
        /// Adds a route from the main account into a sub-account's wallet. It only adds the route
        /// for coins that the main account holds with a positive available balance in the source
        /// kind and that are also transferable.
        /// </summary>
        private void ProcessMainToSubTransfer(ConcurrentCollections.ConcurrentHashSet<SupportedAccountTransfer> supportedAccountTransfers, SWSubAccount account, (Response.Bybit_AccountType, Response.Bybit_AccountType) walletCombo, ExchangeInstrumentKind mainFromInstrumentKind, HashSet<string> transferableCoins)
        {
            // The destination kind is resolved with the sub-account's own unified flag.
            if (!_accountConfig.TryGetExchangeInstrumentKind(walletCombo.Item2, account.IsUnified, out ExchangeInstrumentKind mainToInstrumentKind))
                return;

            var availableMainFromCoins = GetAvailableCoinsForInstrumentKind(mainFromInstrumentKind);
            var supportedCoins = transferableCoins.Intersect(availableMainFromCoins).ToList();

            if (supportedCoins.Any())
            {
                AddSupportedAccountTransfer(supportedAccountTransfers, "Main Account", account.AccountName, mainFromInstrumentKind, mainToInstrumentKind, supportedCoins);
            }
        }

        /// <summary>
        /// Adds a route from a sub-account's wallet back to the main account. The source kind is
        /// resolved with the sub-account's unified flag and the destination kind with the main
        /// account's.
        /// </summary>
        private void ProcessSubToMainTransfer(ConcurrentCollections.ConcurrentHashSet<SupportedAccountTransfer> supportedAccountTransfers, SWSubAccount account, (Response.Bybit_AccountType, Response.Bybit_AccountType) walletCombo, HashSet<string> transferableCoins)
        {
            if (!_accountConfig.TryGetExchangeInstrumentKind(walletCombo.Item1, account.IsUnified, out ExchangeInstrumentKind subFromInstrumentKind) ||
                !_accountConfig.TryGetExchangeInstrumentKind(walletCombo.Item2, _accountConfig.IsClassicAccount == false, out ExchangeInstrumentKind mainToInstrumentKind))
                return;

            var availableSubFromCoins = GetSubAccountAvailableCoins(account, walletCombo.Item1, subFromInstrumentKind, transferableCoins);
            var supportedCoins = transferableCoins.Intersect(availableSubFromCoins).ToList();

            if (supportedCoins.Any())
            {
                AddSupportedAccountTransfer(supportedAccountTransfers, account.AccountName, "Main Account", subFromInstrumentKind, mainToInstrumentKind, supportedCoins);
            }
        }

        /// <summary>
        /// accountCombinations holds pairs of sub-account names. A pair with a name missing from
        /// _subAccounts is warned about and skipped, and the remaining pairs are still processed.
        /// </summary>
        private async Task ProcessSubToSubTransfers(ConcurrentCollections.ConcurrentHashSet<SupportedAccountTransfer> supportedAccountTransfers, (Response.Bybit_AccountType, Response.Bybit_AccountType) walletCombo, HashSet<string> transferableCoins, HashSet<(string, string)> accountCombinations)
        {
            foreach (var (fromAccountName, toAccountName) in accountCombinations)
            {
                if (!TryGetSubAccountPair((fromAccountName, toAccountName), out SWSubAccount? fromAccount, out SWSubAccount? toAccount))
                {
                    await LogSubAccountWarning((fromAccountName, toAccountName));
                    continue;
                }

                ProcessSubToSubTransfer(supportedAccountTransfers, walletCombo, transferableCoins, fromAccount, toAccount);
            }
        }

        /// <summary>
        /// Adds a sub-to-sub route when both wallet types map to instrument kinds for their
        /// accounts and the source holds at least one transferable coin.
        /// </summary>
        private void ProcessSubToSubTransfer(ConcurrentCollections.ConcurrentHashSet<SupportedAccountTransfer> supportedAccountTransfers, (Response.Bybit_AccountType, Response.Bybit_AccountType) walletCombo, HashSet<string> transferableCoins, SWSubAccount fromAccount, SWSubAccount toAccount)
        {
            if (!_accountConfig.TryGetExchangeInstrumentKind(walletCombo.Item1, fromAccount.IsUnified, out ExchangeInstrumentKind fromAccountInstrumentKind) ||
                !_accountConfig.TryGetExchangeInstrumentKind(walletCombo.Item2, toAccount.IsUnified, out ExchangeInstrumentKind toAccountInstrumentKind))
                return;

            var availableFromCoins = GetSubAccountAvailableCoins(fromAccount, walletCombo.Item1, fromAccountInstrumentKind, transferableCoins);
            var supportedCoins = transferableCoins.Intersect(availableFromCoins).ToList();

            if (supportedCoins.Any())
            {
                AddSupportedAccountTransfer(supportedAccountTransfers, fromAccount.AccountName, toAccount.AccountName, fromAccountInstrumentKind, toAccountInstrumentKind, supportedCoins);
            }
        }

        /// <summary>
        /// Reads only the main account's _balances and keeps coins with a positive available amount
        /// in the given kind.
        /// </summary>
        private HashSet<string> GetAvailableCoinsForInstrumentKind(ExchangeInstrumentKind instrumentKind)
        {
            return _balances.Values
                .Where(b => b.ExchangeInstrumentKind == instrumentKind && b.BaseCurrency_Available > 0)
                .Select(b => b.BaseCurrency)
                .ToHashSet();
        }

        /// <summary>
        /// A UNIFIED source wallet is assumed to be able to send every transferable coin. Other
        /// wallets list every coin that has a balance entry of the kind, even when its amount is
        /// zero.
        /// </summary>
        private HashSet<string> GetSubAccountAvailableCoins(SWSubAccount account, Response.Bybit_AccountType accountType, ExchangeInstrumentKind instrumentKind, HashSet<string> transferableCoins)
        {
            if (accountType == Response.Bybit_AccountType.UNIFIED) return transferableCoins;

            return account.Balances.Values
                .Where(b => b.ExchangeInstrumentKind == instrumentKind)
                .Select(b => b.BaseCurrency)
                .ToHashSet();
        }

        private bool TryGetSubAccountPair((string fromAccountName, string toAccountName) accountCombo, out SWSubAccount? fromAccount, out SWSubAccount? toAccount)
        {
            // The non-short-circuit & runs both lookups, so both out values are assigned. The
            // result is true only when both names are found.
            return _subAccounts.TryGetValue(accountCombo.fromAccountName, out fromAccount) & _subAccounts.TryGetValue(accountCombo.toAccountName, out toAccount);
        }

        /// <summary>
        /// Each name is checked separately, so only the missing ones are reported. Each message is
        /// logged only once.
        /// </summary>
        private async Task LogSubAccountWarning((string fromAccountName, string toAccountName) accountCombo)
        {
            if (!_subAccounts.ContainsKey(accountCombo.fromAccountName))
            {
                await Logger.LogWarningMessageOnce($"Unable to retrieve Sub Account balances for account: {accountCombo.fromAccountName}. Sub Account transfers for this account/UID will not be available.");
            }
            if (!_subAccounts.ContainsKey(accountCombo.toAccountName))
            {
                await Logger.LogWarningMessageOnce($"Unable to retrieve Sub Account balances for account: {accountCombo.toAccountName}. Sub Account transfers for this account/UID will not be available.");
            }
        }
    }
}
