/*
 * Bybit-specific part of the exchange class that lists and performs transfers between
 * instrument-kind wallets within one account, transfers between the main account and sub-accounts,
 * and changes to margin mode, leverage, position margin and position mode. Every operation first
 * builds a feedback object stamped with the exchange name and site. It then resolves local data
 * (currency, account instrument or position), maps it onto a Bybit request and calls the private
 * client. Any ExchangeException is turned into the feedback's error fields, and the feedback is
 * published through the matching Provide…Feedback call on every return path. After a call that
 * does not throw, balances, instrument margin and leverage data, or a margin buffer are refreshed.
 */
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Models.Public;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.DTO.Public;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.GeneralFeedback;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities.Buffers;
using MITEVEX.WebService.Models;
using System.Text.Json;

namespace MITEVEX.Engine.Exchanges.Bybit;

public partial class BybitSWExchange : SWExchangeBase
{
    /// <summary>
    /// Builds one account-transfer entry and adds it to the shared set. The permission flag comes
    /// from the account config, not from the caller, so every entry made here reports the same
    /// authorisation state.
    /// </summary>
    private void AddSupportedAccountTransfer(ConcurrentHashSet<SupportedAccountTransfer> supportedAccountTransfers,
        string fromAccountName, string toAccountName,
        ExchangeInstrumentKind fromInstrumentKind, ExchangeInstrumentKind toInstrumentKind,
        List<string> transferableCoins)
    {
        supportedAccountTransfers.Add(
            new SupportedAccountTransfer
            {
                FromAccountName = fromAccountName,
                ToAccountName = toAccountName,
                FromExchangeInstrumentKind = fromInstrumentKind,
                ToExchangeInstrumentKind = toInstrumentKind,
                TransferableCoins = transferableCoins,
                HasApiKeyPermissions = _accountConfig.IsAuthorisedForAccountTransfers
            });
    }

    /// <summary>
    /// Builds every ordered pair of two different sub-account names. With keys A, B and C the
    /// result holds six pairs: (A,B), (A,C), (B,A), (B,C), (C,A), (C,B).
    /// </summary>
    private HashSet<(string from, string to)> GetSubAccountCombinations()
    {
        // The index check i != j drops self-pairs. Because dictionary keys are unique, comparing
        // indices gives the same result as comparing names.
        return _subAccounts.Keys
            .SelectMany((x, i) => _subAccounts.Keys.Where((y, j) => i != j).Select(y => (x, y)))
            .ToHashSet();

    }

    /// <summary>
    /// Returns null when the source and destination kinds share no coin, so callers can skip that
    /// combination.
    /// </summary>
    private SupportedInternalTransfer? CreateInternalTransfer(
        (ExchangeInstrumentKind from, ExchangeInstrumentKind to) combo)
    {
        var availableCoins = GetAvailableCoinsForInstrumentKind(combo.from);
        var transferableCoins = GetTransferableCoinsForDestination(combo.to);

        // Example: if the source offers {BTC, ETH, USDT} and the destination accepts {BTC, ETH},
        // the transfer lists [BTC, ETH]; with no overlap it is dropped.
        var intersection = availableCoins.Intersect(transferableCoins).ToList();
        if (!intersection.Any()) return null;

        return new SupportedInternalTransfer
        {
            FromExchangeInstrumentKind = combo.from,
            ToExchangeInstrumentKind = combo.to,
            TransferableCoins = intersection,
            HasApiKeyPermissions = _accountConfig.IsAuthorisedForInternalTransfers
        };
    }


    /// <summary>
    /// Derives the coins a destination kind can receive from the instrument list.
    /// AllPerpetualContracts collects the settlement currencies of both USDT and inverse
    /// perpetuals, and InversePerpetualContract collects only the inverse settlement currencies.
    /// Any other kind falls to the default arm, which collects the base currencies of options
    /// instruments, so a spot or USDT-perpetual destination is also answered with options coins.
    /// </summary>
    private HashSet<string> GetTransferableCoinsForDestination(ExchangeInstrumentKind destinationKind)
    {
        var swInstruments = Bob.GetSWInstruments();

        return destinationKind switch
        {
            ExchangeInstrumentKind.AllPerpetualContracts => swInstruments
                .Where(i => i.ExchangeInstrumentKind is ExchangeInstrumentKind.USDTPerpetualContract or ExchangeInstrumentKind.InversePerpetualContract)
                .Select(s => s.SettlementCurrency)
                .ToHashSet(),

            ExchangeInstrumentKind.InversePerpetualContract => swInstruments
                .Where(i => i.ExchangeInstrumentKind is ExchangeInstrumentKind.InversePerpetualContract)
                .Select(s => s.SettlementCurrency)
                .ToHashSet(),

            _ => swInstruments
                .Where(i => i.ExchangeInstrumentKind is ExchangeInstrumentKind.Options)
                .Select(s => s.BaseCurrency)
                .ToHashSet()
        };
    }


    #region Internal Transfers

    /// <summary>
    /// true if this exchange implementation supports internal transfers
    /// </summary>
    /// <returns>bool</returns>
    public override bool SupportsInternalTransfers() => true;

    /// <summary>
    /// Asynchronous function that gets the supported internal transfers from the exchange instance.
    /// </summary>
    /// <remarks>
    /// Returns transfers supported based on API key privileges
    /// </remarks>
    /// <returns>Task<ConcurrentCollections.ConcurrentHashSet<SupportedInternalTransfer>></returns>
    public override async Task<ConcurrentHashSet<SupportedInternalTransfer>> GetSupportedInternalTransfers()
    {
        var supportedInternalTransfers = new ConcurrentHashSet<SupportedInternalTransfer>();

        try
        {
            // Each permitted (from, to) kind pair from the config becomes a candidate, and only
            // pairs with at least one common coin are kept.
            foreach (var possibleTransfer in _accountConfig.GetPermissibleTransfers())
            {
                var transfer = CreateInternalTransfer(possibleTransfer);
                if (transfer is not null)
                {
                    supportedInternalTransfers.Add(transfer);
                }
            }

            return supportedInternalTransfers;
        }
        catch (Exception e)
        {
            // On any exception the error is logged and the set built so far is returned, so
            // callers may receive a partial list instead of an exception.
            await Logger.Error(e, nameof(GetSupportedInternalTransfers));
            return supportedInternalTransfers;
        }
    }

    /// <summary>
    /// Asynchronously performs an internal transfer.
    /// </summary>
    /// <param name="transfer">General internal transfer definition</param>
    /// <returns>Task<SWTransferFeedback></returns>
    public override async Task<SWTransferFeedback> InternalTransfer(SWInternalTransfer transfer)
    {
        SWTransferFeedback transferFeedback = new();
        transferFeedback.ExchangeName = PrivateExchange.ExchangeName;
        transferFeedback.ExchangeSite = PrivateExchange.ExchangeSite;
        // An unknown currency ends the transfer before any request is built, with the failure
        // published as feedback.
        if (!Bob.TryGetSWCurrency(transfer.CurrencySW, out var exchangeCurrency))
        {
            transferFeedback.Success = false;
            transferFeedback.ErrorMessage =
                "Could not retrieve SWCurrency from CurrencySW " + transfer.CurrencySW + " on Exchange " +
                PrivateExchange.ExchangeName;
            await ProvideInternalTransferFeedback(transferFeedback, transfer);
            return transferFeedback;
        }

        transferFeedback.CurrencySW = exchangeCurrency.CurrencySW;

        // The amount is sent as a string, and a fresh GUID is used as the transfer id for each
        // call.
        var ie = new Bybit_Internal_Transfer
        {
            Coin = exchangeCurrency.CurrencyExchange,
            Amount = transfer.Amount.ToString(),
            TransferId = Guid.NewGuid().ToString()
        };

        // The config maps the pair of instrument kinds to Bybit account types. A pair it cannot
        // map is reported as unsupported without calling the exchange.
        if (_accountConfig.TryGetTransferAccountTypes(transfer.FromExchangeInstrumentKind, transfer.ToExchangeInstrumentKind,
                out var fromType, out var toType))
        {
            ie.FromAccountType = fromType;
            ie.ToAccountType = toType;
        }
        else
        {
            transferFeedback.Success = false;
            transferFeedback.ErrorMessage =
                $"This type of transfer is not yet supported for {PrivateExchange.ExchangeName} in Ixnoren. Please log a feature request.";
            await ProvideInternalTransferFeedback(transferFeedback, transfer);
            return transferFeedback;
        }

        try
        {
            var res = await _bybitPrivateExchange.CreateInternalTransfer(ie);

            // Success is set only when the exchange returns a non-empty transfer id. Otherwise
            // Success keeps its initial value, and feedback and the balance refresh still run
            // below.
            if (!String.IsNullOrEmpty(res.TransferId))
            {
                transferFeedback.Success = true;
            }
        }
        catch (ExchangeException e)
        {
            // Exchange errors carry both a raw form for ExchangeFeedback and a message for
            // ErrorMessage. This early return skips the balance refresh.
            transferFeedback.Success = false;
            transferFeedback.ExchangeFeedback = e.ExchangeError.ToString();
            transferFeedback.ErrorMessage = e.ExchangeError.ExchangeErrorMessage;
            await ProvideInternalTransferFeedback(transferFeedback, transfer);
            return transferFeedback;
        }

        // Feedback is published before balances are refreshed, so listeners get the result without
        // waiting for the four wallet queries.
        await ProvideInternalTransferFeedback(transferFeedback, transfer);

        await GetBalancesAndUpdate();

        return transferFeedback;
    }
    #endregion

    #region Account Transfers



    /// <summary>
    /// true if this exchange implementation supports Account transfers
    /// </summary>
    /// <returns>bool</returns>
    public override Task<bool> SupportsAccountTransfers()
    {
        // Support for account transfers depends on the API key's authorisation, unlike internal
        // transfers, which always report support.
        return Task.FromResult(_accountConfig.IsAuthorisedForAccountTransfers);
    }


    /// <summary>
    /// Asynchronous function that gets the supported Account transfers from the exchange instance.
    /// </summary>
    /// <remarks>
    /// Currently returns All potential transfers as Sub accounts are only supported to be used by the main account.
    /// </remarks>
    /// <returns>Task<ConcurrentCollections.ConcurrentHashSet<SupportedAccountTransfer>></returns>
    public override async Task<ConcurrentHashSet<SupportedAccountTransfer>> GetSupportedAccountTransfers()
    {
        var supportedAccountTransfers = new ConcurrentHashSet<SupportedAccountTransfer>();

        // Coins and sub-account balances are refreshed before the main-account check, so these
        // updates run even for a sub-account that then gets an empty set.
        await UpdateTransferableCoinsIfNecessary();

        await QuerySubaccountBalancesAndUpdate();

        // Only the main account lists sub-account transfer combinations.
        if (!_accountConfig.IsMainAccount) return supportedAccountTransfers;

        var subAccountCombinations = GetSubAccountCombinations();
        await ProcessAllTransferCombinations(supportedAccountTransfers, subAccountCombinations);

        return supportedAccountTransfers;
    }

    /// <summary>
    /// Asynchronously performs an Account transfer.
    /// </summary>
    /// <param name="transfer">General Account transfer definition</param>
    /// <returns>Task<SWTransferFeedback></returns>
    public override async Task<SWTransferFeedback> AccountTransfer(SWAccountTransfer transfer)
    {
        SWTransferFeedback transferFeedback = new();
        transferFeedback.ExchangeName = PrivateExchange.ExchangeName;
        transferFeedback.ExchangeSite = PrivateExchange.ExchangeSite;
        if (!Bob.TryGetSWCurrency(transfer.CurrencySW, out var exchangeCurrency))
        {
            transferFeedback.Success = false;
            transferFeedback.ErrorMessage =
                "Could not retrieve SWCurrency from CurrencySW " + transfer.CurrencySW + " on Exchange " +
                PrivateExchange.ExchangeName;
            await ProvideAccountTransferFeedback(transferFeedback, transfer);
            return transferFeedback;
        }

        transferFeedback.CurrencySW = exchangeCurrency.CurrencySW;

        // A kind equal to -1 on either side is treated as not selected and sends the caller to the
        // message asking for an instrument kind.
        if (transfer.FromExchangeInstrumentKind != (ExchangeInstrumentKind)(-1) &&
            transfer.ToExchangeInstrumentKind != (ExchangeInstrumentKind)(-1))
        {
            var ie = new Bybit_Universal_Transfer
            {
                Coin = exchangeCurrency.CurrencyExchange,
                Amount = transfer.Amount.ToString(),
                TransferId = Guid.NewGuid().ToString()
            };


            // The literal "Main Account" marks the main side, and the other name is looked up as
            // the sub-account. From "Main Account" to "S1" looks up S1, and from "S1" to "Main
            // Account" also looks up S1.
            var subAccountName = transfer.FromAccountName == "Main Account"
                ? transfer.ToAccountName
                : transfer.FromAccountName;

            if (!_subAccounts.TryGetValue(subAccountName, out var subAccount))
            {
                transferFeedback.Success = false;
                transferFeedback.ErrorMessage = "Unable to retrieve subaccount in order to make transfer. Please log a feature request.";
                await ProvideAccountTransferFeedback(transferFeedback, transfer);
                return transferFeedback;
            }

            // The main member id is this account's own UserId when it is the main account.
            // Otherwise it is the configured ParentId, which is assumed to be set.
            var mainId = _accountConfig.IsMainAccount ? _accountConfig.UserId.ToString() : _accountConfig.ParentId!;
            // Trace Main→S1: From = mainId, and since that is not S1's id, To = S1's id. Trace
            // S1→Main: From = S1's id, which matches, so To = mainId.
            ie.FromMemberId = transfer.FromAccountName == "Main Account" ? mainId : subAccount.AccountId;
            ie.ToMemberId = ie.FromMemberId == subAccount.AccountId ? mainId : subAccount.AccountId;


            // Both sides are resolved before the flag is checked, so one unsupported side is
            // enough to reject the whole transfer.
            var allowed = true;
            // The main side is resolved without a unified flag, while a sub-account side passes
            // its IsUnified flag, so the same instrument kind can map to different Bybit account
            // types.
            if (ie.FromMemberId == mainId)
            {
                if (_accountConfig.TryGetMainAccountType(transfer.FromExchangeInstrumentKind, out var fromMainType))
                {
                    ie.FromAccountType = fromMainType;
                }
                else
                {
                    allowed = false;
                }
            }
            else
            {
                if (_accountConfig.TryGetAccountType(transfer.FromExchangeInstrumentKind, subAccount.IsUnified,
                        out var fromAccountType))
                {
                    ie.FromAccountType = fromAccountType;
                }
                else
                {
                    allowed = false;
                }
            }

            // The destination side is resolved by comparing the member id with the sub-account id,
            // mirroring the source resolution above.
            if (ie.ToMemberId == subAccount.AccountId)
            {
                if (_accountConfig.TryGetAccountType(transfer.ToExchangeInstrumentKind, subAccount.IsUnified, out var toAccountType))
                {
                    ie.ToAccountType = toAccountType;
                }
                else
                {
                    allowed = false;
                }
            }
            else
            {
                if (_accountConfig.TryGetMainAccountType(transfer.ToExchangeInstrumentKind, out var toMainType))
                {
                    ie.ToAccountType = toMainType;
                }
                else
                {
                    allowed = false;
                }
            }


            if (!allowed)
            {
                transferFeedback.Success = false;
                transferFeedback.ErrorMessage =
                    $"This type of transfer is not yet supported for {PrivateExchange.ExchangeName} in Ixnoren. Please log a feature request.";
                await ProvideAccountTransferFeedback(transferFeedback, transfer);
                return transferFeedback;
            }

            try
            {
                // As with internal transfers, success requires a non-empty transfer id in the
                // response.
                var res = await _bybitPrivateExchange.CreateUniversalTransfer(ie);

                if (!String.IsNullOrEmpty(res.TransferId))
                {
                    transferFeedback.Success = true;
                }
            }
            catch (ExchangeException e)
            {
                transferFeedback.Success = false;
                transferFeedback.ExchangeFeedback = e.ExchangeError.ToString();
                transferFeedback.ErrorMessage = e.ExchangeError.ExchangeErrorMessage;
                await ProvideAccountTransferFeedback(transferFeedback, transfer);
                return transferFeedback;
            }
        }
        else
        {
            transferFeedback.Success = false;
            transferFeedback.ErrorMessage =
                $"Please select an exchange instrument kind to perform an account transfer on ByBit.";
            await ProvideAccountTransferFeedback(transferFeedback, transfer);
            return transferFeedback;
        }

        // Reached only after a request that did not throw. Feedback goes out first, then all
        // wallet balances are refreshed.
        await ProvideAccountTransferFeedback(transferFeedback, transfer);

        await GetBalancesAndUpdate();


        return transferFeedback;
    }

    #endregion

    /// <summary>
    /// Switches an account instrument between isolated and cross margin. Bybit's request needs
    /// leverage values alongside the mode, so the instrument's stored isolated-margin leverage is
    /// required.
    /// </summary>
    public override async Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentMarginMode(string symbolSW,
        MarginMode newMarginMode)
    {
        SWMarginAndLeverageFeedback marginFeedback = new();
        marginFeedback.ExchangeName = PrivateExchange.ExchangeName;
        marginFeedback.ExchangeSite = PrivateExchange.ExchangeSite;
        // The requested mode is recorded on the feedback even when the change later fails.
        marginFeedback.MarginMode = newMarginMode;

        if (!TryGetAccountInstrument(symbolSW, out var ai))
        {
            marginFeedback.Success = false;
            marginFeedback.ErrorMessage =
                $"Failed to look up account instrument for symbolSW {symbolSW} on {PrivateExchange.ExchangeName}.";
            await ProvideMarginAndLeverageFeedback(marginFeedback);
            return marginFeedback;
        }

        var marginChange = new Bybit_MarginOrLeverage_Change();
        marginChange.Symbol = ai.SymbolExchange;
        // Isolated maps to trade mode 1, and any other MarginMode value maps to 0.
        marginChange.TradeMode = newMarginMode == MarginMode.Isolated ? 1 : 0;

        // These checks run before any request is sent. A non-adjustable instrument or one with no
        // isolated leverage fails without contacting the exchange.
        if (ai.MarginModeAdjustmentLevel == AdjustmentLevel.NotAdjustable)
        {
            marginFeedback.Success = false;
            marginFeedback.ErrorMessage = "Margin mode is not adjustable on this instrument.";
            await ProvideMarginAndLeverageFeedback(marginFeedback);
            return marginFeedback;
        }
        
        if (!ai.IsolatedMarginLeverage.HasValue)
        {
            marginFeedback.Success = false;
            marginFeedback.ErrorMessage =
                $"The selected account instrument does not have isolated-margin leverage set, which is required to change margin mode on ByBit.";
            await ProvideMarginAndLeverageFeedback(marginFeedback);
            return marginFeedback;
        }

        // Buy and sell leverage are both set to the stored isolated leverage, so switching mode
        // does not change either side's leverage.
        marginChange.BuyLeverage = ai.IsolatedMarginLeverage;
        marginChange.SellLeverage = ai.IsolatedMarginLeverage;

        try
        {
            // Only inverse and USDT perpetuals are sent, with category "inverse" or "linear". Any
            // other kind is rejected without a request.
            switch (ai.ExchangeInstrumentKind)
            {
                case ExchangeInstrumentKind.InversePerpetualContract:
                    marginChange.Category = "inverse";
                    // Success takes the client's boolean result, so a false return reaches the
                    // code below without an error message.
                    marginFeedback.Success = await _bybitPrivateExchange.SwitchCrossIsolatedMargin(marginChange);
                    break;
                case ExchangeInstrumentKind.USDTPerpetualContract:
                    marginChange.Category = "linear";
                    marginFeedback.Success = await _bybitPrivateExchange.SwitchCrossIsolatedMargin(marginChange);
                    break;
                default:
                    marginFeedback.Success = false;
                    marginFeedback.ErrorMessage =
                        $"Selected exchange instrument does not support changing margin mode on ByBit.";
                    await ProvideMarginAndLeverageFeedback(marginFeedback);
                    return marginFeedback;
            }
        }
        catch (ExchangeException e)
        {
            marginFeedback.Success = false;
            marginFeedback.ExchangeFeedback = e.ExchangeError.ToString();
            marginFeedback.ErrorMessage = e.ExchangeError.ExchangeErrorMessage;
            await ProvideMarginAndLeverageFeedback(marginFeedback);
            return marginFeedback;
        }
        
        await ProvideMarginAndLeverageFeedback(marginFeedback);
        
        // The instrument's hedge mode, margin mode and leverage are reloaded after feedback is
        // published, including when the client returned false.
        await UpdateHedgeModeMarginAndLeverageForAccountInstrument(ai);

        return marginFeedback;
    }

    /// <summary>
    /// Sets the same leverage for the buy and sell sides of an instrument, using the same category
    /// mapping as the margin-mode change.
    /// </summary>
    public override async Task<SWMarginAndLeverageFeedback> AdjustAccountInstrumentLeverage(string symbolSW,
        decimal leverage)
    {
        SWMarginAndLeverageFeedback leverageFeedback = new();
        leverageFeedback.ExchangeName = PrivateExchange.ExchangeName;
        leverageFeedback.ExchangeSite = PrivateExchange.ExchangeSite;

        if (!TryGetAccountInstrument(symbolSW, out var ai))
        {
            leverageFeedback.Success = false;
            leverageFeedback.ErrorMessage =
                $"Failed to look up account instrument for symbolSW {symbolSW} on {PrivateExchange.ExchangeName}.";
            await ProvideMarginAndLeverageFeedback(leverageFeedback);
            return leverageFeedback;
        }

        var marginChange = new Bybit_MarginOrLeverage_Change();
        marginChange.Symbol = ai.SymbolExchange;
        marginChange.BuyLeverage = leverage;
        marginChange.SellLeverage = leverage;

        try
        {
            switch (ai.ExchangeInstrumentKind)
            {
                case ExchangeInstrumentKind.InversePerpetualContract:
                    marginChange.Category = "inverse";
                    leverageFeedback.Success = await _bybitPrivateExchange.SetLeverage(marginChange);
                    // The requested leverage is recorded whenever the call returns, whatever its
                    // boolean result.
                    leverageFeedback.Leverage = leverage;
                    break;
                case ExchangeInstrumentKind.USDTPerpetualContract:
                    marginChange.Category = "linear";
                    leverageFeedback.Success = await _bybitPrivateExchange.SetLeverage(marginChange);
                    leverageFeedback.Leverage = leverage;
                    break;
                default:
                    leverageFeedback.Success = false;
                    leverageFeedback.ErrorMessage =
                        $"Selected exchange instrument does not support changing leverage on ByBit.";
                    await ProvideMarginAndLeverageFeedback(leverageFeedback);
                    return leverageFeedback;
            }
        }
        catch (ExchangeException e)
        {
            leverageFeedback.Success = false;
            leverageFeedback.ExchangeFeedback = e.ExchangeError.ToString();
            leverageFeedback.ErrorMessage = e.ExchangeError.ExchangeErrorMessage;
            await ProvideMarginAndLeverageFeedback(leverageFeedback);
            return leverageFeedback;
        }

        
        await ProvideMarginAndLeverageFeedback(leverageFeedback);
        
        await UpdateHedgeModeMarginAndLeverageForAccountInstrument(ai);
        
        return leverageFeedback;
    }

    /// <summary>
    /// Adds margin to, or reduces margin from, an existing position looked up by its id. The amount
    /// is passed to the exchange unchanged.
    /// </summary>
    public override async Task<SWMarginAndLeverageFeedback> TransferPositionMargin(string positionId, decimal amount)
    {
        SWMarginAndLeverageFeedback marginFeedback = new();
        marginFeedback.ExchangeName = PrivateExchange.ExchangeName;
        marginFeedback.ExchangeSite = PrivateExchange.ExchangeSite;
        // The amount is stored on the feedback before validation, so failed attempts still report
        // what was requested.
        marginFeedback.IsolatedMarginToAddOrReduce = amount;

        if (!_positions.TryGetValue(positionId, out var position))
        {
            marginFeedback.Success = false;
            marginFeedback.ErrorMessage =
                $"Failed to look up position {positionId} on {PrivateExchange.ExchangeName}.";
            await ProvideMarginAndLeverageFeedback(marginFeedback);
            return marginFeedback;
        }

        // The position snapshot is taken before the transfer, so the feedback shows the position
        // as it was.
        marginFeedback.Position = position.GetDTO();

        var marginChange = new Bybit_Margin_Transfer();

        switch (position.ExchangeInstrumentKind)
        {
            case ExchangeInstrumentKind.InversePerpetualContract:
                marginChange.Category = "inverse";
                break;
            case ExchangeInstrumentKind.USDTPerpetualContract:
                marginChange.Category = "linear";
                break;
            default:
                marginFeedback.Success = false;
                marginFeedback.ErrorMessage =
                    $"Selected exchange instrument does not support margin transfer on ByBit.";
                await ProvideMarginAndLeverageFeedback(marginFeedback);
                return marginFeedback;
        }

        marginChange.Margin = amount;
        marginChange.Symbol = position.SymbolExchange;
        // A position on side Both leaves PositionIdx unset. A one-sided position gets the index
        // from GetPositionIdx, which the exchange needs in order to pick the hedge-mode leg.
        if (position.PositionSide != PositionSide.Both)
        {
            marginChange.PositionIdx = GetPositionIdx(position.PositionSide);
        }

        try
        {
            await _bybitPrivateExchange.AddMargin(marginChange);

            // AddMargin returns no result here, so reaching this line is treated as success.
            marginFeedback.Success = true;
        }
        catch (ExchangeException e)
        {
            marginFeedback.Success = false;
            marginFeedback.ExchangeFeedback = e.ExchangeError.ToString();
            marginFeedback.ErrorMessage = e.ExchangeError.ExchangeErrorMessage;
            await ProvideMarginAndLeverageFeedback(marginFeedback);
            return marginFeedback;
        }


        // Instead of a direct refresh, an empty marker is queued on the margin-adjustment buffer
        // after a successful change, and then feedback is published.
        await _bufferMarginAdjustments.Enqueue(EmptyBufferType.Empty);
        
        await ProvideMarginAndLeverageFeedback(marginFeedback);

        return marginFeedback;
    }
    
    /// <summary>
    /// Switches between hedge and one-way position mode, either for a single symbol or, by default,
    /// for a whole instrument-kind group. On success it refreshes the affected positions' symbol
    /// info. Every outcome ends at the single feedback publication below.
    /// </summary>
    public override async Task<SWPositionModeFeedback> ChangePositionMode(string symbolSW, PositionMode newPositionMode, bool exchangeInstrumentKindWide = true)
{
    SWPositionModeFeedback positionModeFeedback = new()
    {
        ExchangeName = PrivateExchange.ExchangeName,
        ExchangeSite = PrivateExchange.ExchangeSite
    };

    try
    {
        // This uses the internal lookup, unlike the margin and leverage methods.
        if (!TryGetAccountInstrumentInternal(symbolSW, out var ai))
        {
            positionModeFeedback.Success = false;
            positionModeFeedback.ErrorMessage =
                $"Cannot lookup account instrument for symbol SW: {symbolSW} on {PrivateExchange.ExchangeName}";
            await ProvidePositionModeFeedback(positionModeFeedback);
            return positionModeFeedback;
        }

        // Instruments flagged as not hedge-adjustable are rejected before any request is built.
        if (!ai.CanAdjustHedgeMode)
        {
            positionModeFeedback.Success = false;
            positionModeFeedback.ErrorMessage = "Hedge mode is not adjustable on this instrument.";
            await ProvidePositionModeFeedback(positionModeFeedback);
            return positionModeFeedback;
        }
        
        var changePosition = new Bybit_Position_Mode_Change();
        // Hedge maps to mode "3", and any other PositionMode maps to "0".
        changePosition.Mode = newPositionMode == PositionMode.Hedge ? "3" : "0";

        var extraResult = true;

        // The group-wide path sets a coin, while the per-symbol path sets the exchange symbol on
        // the request.
        if (exchangeInstrumentKindWide)
        {
            switch (ai.ExchangeInstrumentKind)
            {
                // It seems to be dependent on the currency group because if there's an api key per group and CurrencyExchangeSW has two different extrachanges, then it will go wrong
                case ExchangeInstrumentKind.InversePerpetualContract:
                    changePosition.Category = "inverse";
                    changePosition.Coin = "BTC";
                    // Inverse group-wide changes send two requests: BTC here and ETH in the shared
                    // call below. Both results are combined, so success needs both to return true.
                    extraResult = await _bybitPrivateExchange.SetInstrumentPositionMode(changePosition);
                    changePosition.Coin = "ETH";
                    break;
                case ExchangeInstrumentKind.USDTPerpetualContract:
                    changePosition.Category = "linear";
                    // Linear group-wide changes key on the instrument's quote currency. With one
                    // request, extraResult stays true and only the shared call decides.
                    changePosition.Coin = ai.QuoteCurrency;

                    break;
                default:
                    positionModeFeedback.Success = false;
                    positionModeFeedback.ErrorMessage =
                        $"Exchange instrument kind {ai.ExchangeInstrumentKind} on Bybit only supports one way mode.";
                    throw new Exception();
            }
        }
        else
        {
            switch (ai.ExchangeInstrumentKind)
            {
                // It seems to be dependent on the currency group because if there's an api key per group and CurrencyExchangeSW has two different extrachanges, then it will go wrong
                case ExchangeInstrumentKind.InversePerpetualContract:
                    changePosition.Category = "inverse";
                    changePosition.Symbol = ai.SymbolExchange;
                    break;
                case ExchangeInstrumentKind.USDTPerpetualContract:
                    changePosition.Category = "linear";
                    changePosition.Symbol = ai.SymbolExchange;

                    break;
                default:
                    positionModeFeedback.Success = false;
                    positionModeFeedback.ErrorMessage =
                        $"Exchange instrument kind {ai.ExchangeInstrumentKind} on Bybit only supports one way mode.";
                    throw new Exception();
            }
        }

        // For per-symbol and linear changes extraResult is still true, so this single call's
        // result decides success.
        if (await _bybitPrivateExchange.SetInstrumentPositionMode(changePosition) && extraResult)
        {
            positionModeFeedback.PositionMode = newPositionMode;
            positionModeFeedback.Success = true;
            // The refresh gets the same wide flag, so a group-wide change refreshes more than the
            // one instrument.
            await RefreshPositionSymbolInfo(ai, exchangeInstrumentKindWide);
        }
        else
        {
            // A false result leaves Success at its initial value and only sets a message.
            positionModeFeedback.ErrorMessage = "failed to set position mode";
        }
    }
    catch (ExchangeException e)
    {
        positionModeFeedback.Success = false;
        positionModeFeedback.ExchangeFeedback = e.ExchangeError.ToString();
        positionModeFeedback.ErrorMessage = e.ExchangeError.ExchangeErrorMessage;
    }
    catch (Exception e)
    {
        positionModeFeedback.Success = false;
        positionModeFeedback.ErrorMessage = e.Message;
        await Logger.LogErrorMessageOnce(e.Message, nameof(ChangePositionMode));
    }

    // Feedback is published once here for success, false results and caught exceptions alike.
    await ProvidePositionModeFeedback(positionModeFeedback);

    return positionModeFeedback;
}


    #region Helper methods

    /// <summary>
    /// Update balances of all wallet types and distribute them to cache, clients and db
    /// </summary>
    protected async Task GetBalancesAndUpdate()
    {
        try
        {
            // The spot, funding, unified and contract wallet refreshes start together and run
            // concurrently. The combined task is awaited so that a failure in one does not hide
            // the others.
            var task = Task.WhenAll(new List<Task>()
            {
                GetSpotWalletBalancesAndUpdate(),
                GetFundingWalletBalancesAndUpdate(),
                GetUnifiedWalletBalancesAndUpdate(),
                GetContractWalletBalancesAndUpdate()
            });

            await task.WithAggregatedExceptions();
        }
        catch (Exception e)
        {
            // Failures are only logged, so a refresh error never reaches the transfer methods that
            // call this after their feedback has been sent.
            await Logger.Error(e, nameof(GetBalancesAndUpdate));
        }
    }
    #endregion
}
