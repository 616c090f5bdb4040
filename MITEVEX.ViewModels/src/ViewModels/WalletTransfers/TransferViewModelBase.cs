/*
 * Shared base for wallet transfer dialog view models. It holds the selected account
 * (UISWExchange), the selected coin, the transfer amount, and a cancellation token that marks the
 * dialog as ended. Derived classes fill _swExchangeSourceCache and _coinSourceCache, and must
 * override SetKeysInfo. They then call SetInitialSWExchange and SetAutoSelectedCoin to pick
 * defaults; SetSpecificDetails must run before those two if a preselection is wanted. Every
 * non-null change to Coin is routed through HandleNewCoin, which refreshes the amount step size
 * and resets or clamps TransferAmount. Close and Dispose cancel the token.
 */
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.WalletTransfers.Models;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;

namespace MITEVEX.ViewModels.ViewModels.WalletTransfers;

public abstract partial class TransferViewModelBase : ViewModelBase, IDisposable
{
    public ObservableCollection<ISWExchange> Keys { get; set; } = new();
    /// <summary>
    /// Source of the public CancellationToken; it is cancelled by Close, by Dispose, and by a
    /// failed dependency check in the constructor.
    /// </summary>
    protected readonly CancellationTokenSource _endDialogSource = new();
    protected const double _minLoadingDialogTimeSeconds = 0.1;
    protected ISWExchange _swExchange;
    protected ISubWay _subway;
    protected ITheCurrencyConverter _currencyConverter;
    protected IEngineSettingsService _engineSettings;
    protected bool _manuallyUpdatingTransferSelection;
    protected IDisposable _balanceNotificationDisposable;
    protected ExchangeInstrumentKind? _specificFrom;
    protected string _specificCoin;
    protected string _specificSWExchangeUniqueId;
    protected Dictionary<string, ISWExchange> _supportedSWExchanges = new();
    /// <summary>
    /// Keyed by coin name, so adding a coin whose name is already present replaces that entry
    /// instead of adding a second one.
    /// </summary>
    protected SourceCache<CoinViewModel, string> _coinSourceCache = new(coin => coin.Name);
    /// <summary>
    /// Keyed by the key's UniqueId, which is the id SetInitialSWExchange looks up when a specific
    /// account was requested.
    /// </summary>
    protected SourceCache<ISWExchange, string> _swExchangeSourceCache = new(iSWExchange => iSWExchange.SWExchangeInfo.KeyDTO.UniqueId);
    protected bool _initComplete;
    /// <summary>
    /// Name of the last coin seen by HandleNewCoin; null means no coin has been seen yet.
    /// ResetTransferAmount sets it back to null.
    /// </summary>
    private string _prevCoinName;
    /// <summary>
    /// Accounts sort by account name ascending; coins sort by available user-currency value
    /// descending, with a null value counted as 0.
    /// </summary>
    protected global::DynamicData.Binding.SortExpressionComparer<ISWExchange> _swExchangeComparer = SortExpressionComparer<ISWExchange>.Ascending(iSWExchange => iSWExchange.SWExchangeInfo.KeyDTO.AccountName);
    protected global::DynamicData.Binding.SortExpressionComparer<CoinViewModel> _coinComparer = SortExpressionComparer<CoinViewModel>.Descending(coin => coin.UserCurrencyAvailable.GetValueOrDefault());
    protected Subject<SWBalanceNotificationWithTime> _balanceNotificationSubject = new();
    /// <summary>
    /// One slot, so only one HandleNewCoin run can touch TransferAmount at a time.
    /// </summary>
    protected SemaphoreSlim _walletTransferSelectionSemaphore = new(1, 1);

    public TransferViewModelBase(ITheCurrencyConverter currencyConverter)
    {
        // The token is exposed before the checks, so a failed check below has already cancelled it
        // by the time the exception is thrown.
        CancellationToken = _endDialogSource.Token;
        _subway = DesktopServices.Subway;
        _currencyConverter = currencyConverter;
        _engineSettings = DesktopServices.EngineSettingsService;
        if (_subway == null)
        {
            _endDialogSource?.Cancel();
            throw new Exception("Could not create SubAccountTransferViewModel as subway was null");
        }
        if (_currencyConverter == null)
        {
            _endDialogSource?.Cancel();
            throw new Exception("Could not create SubAccountTransferViewModel as currencyConverter was null");
        }
        if (_engineSettings == null)
        {
            _endDialogSource?.Cancel();
            throw new Exception("Could not create SubAccountTransferViewModel as engineSettings was null");
        }
        // The async lambda inside Do is not awaited by the pipeline, so several HandleNewCoin runs
        // can overlap; the semaphore orders them. A null Coin never reaches HandleNewCoin.
        this.WhenAnyValue(transferViewModel => transferViewModel.Coin).Where(coin => coin != null)
            .Do(async coin => await HandleNewCoin()).Subscribe();
    }

    [ObservableProperty]
    public partial string Title { get; protected set; } = string.Empty;
    [ObservableProperty]
    public partial bool OnMainTransferPage { get; protected set; } = true;
    [ObservableProperty]
    public partial string TransferStatus { get; protected set; } = string.Empty;
    [ObservableProperty]
    public partial string TransferErrorMessage { get; protected set; } = string.Empty;
    [ObservableProperty]
    public partial decimal? TransferAmount { get; set; }
    [ObservableProperty]
    public partial string TransferredAmount { get; protected set; }
    [ObservableProperty]
    public partial bool TransferredAmountRounded { get; protected set; }
    public CancellationToken CancellationToken { get; protected set; }
    [ObservableProperty]
    public partial ISWExchange UISWExchange { get; set; }
    [ObservableProperty]
    public partial string ErrorText { get; protected set; }
    [ObservableProperty]
    public partial CoinViewModel Coin { get; set; }
    [ObservableProperty]
    public partial string CoinSearchText { get; set; }
    [ObservableProperty]
    public partial string CoinInfoMessage { get; private set; } = "Only coins with positive transferable balances are shown";
    [ObservableProperty]
    public partial string AccountInfoMessage { get; protected set; } = string.Empty;
    /// <summary>
    /// The default matches the 8-decimal step that GetTransferAmountStepSize returns for non-Bybit
    /// accounts.
    /// </summary>
    [ObservableProperty]
    public partial decimal TransferAmountStepSize { get; private set; } = 0.00000001M;
    public ObservableCollectionExtended<CoinViewModel> SelectableCoins { get; protected set; } = new();

    /// <summary>
    /// Only stores the values; SetInitialSWExchange and SetAutoSelectedCoin read them later, so
    /// call this first.
    /// </summary>
    public void SetSpecificDetails(string id, ExchangeInstrumentKind from, string coinName)
    {
        _specificFrom = from;
        _specificCoin = coinName;
        _specificSWExchangeUniqueId = id;
    }

    /// <summary>
    /// With an empty cache, only ErrorText is set and UISWExchange keeps its value. With no
    /// preselected id, the first item in the cache's own order is taken; the comparer is not
    /// applied here.
    /// </summary>
    protected void SetInitialSWExchange()
    {
        if (_swExchangeSourceCache.Items.Count == 0)
        {
            ErrorText = $"No loaded keys are valid for {Title}s.";
        }
        else if (_specificSWExchangeUniqueId != null)
        {
            // Lookup returns an optional, so an id missing from the cache gives null, which
            // triggers the error below.
            UISWExchange = _swExchangeSourceCache.Lookup(_specificSWExchangeUniqueId).HasValue ? _swExchangeSourceCache.Lookup(_specificSWExchangeUniqueId).Value : null;
            if (UISWExchange == null)
            {
                ErrorText = $"Specified key does not support {Title}s.";
            }
        }
        else
        {
            UISWExchange = _swExchangeSourceCache.Items[0];
        }
    }

    /// <summary>
    /// Polls GetService every 100 ms until it returns a service or about 2 seconds have passed,
    /// which is roughly 20 retries, then throws if it still has none.
    /// </summary>
    protected async Task<IOverlayDialogService> WaitForOverlayDialog()
    {
        DateTime expiry = DateTime.UtcNow.AddSeconds(2);
        IOverlayDialogService overlayDialogService;
        do
        {
            overlayDialogService = GetService<IOverlayDialogService>();
            if (overlayDialogService == null)
            {
                await Task.Delay(100);
            }
        } while (overlayDialogService == null && DateTime.UtcNow <= expiry);

        if (overlayDialogService == null) throw new Exception("Could not get IOverlayDialogService in BillingViewModel");
        return overlayDialogService;
    }

    #region SWExchanges

    /// <summary>
    /// Updates are ignored unless a changed exchange is present, fully loaded and marked
    /// LoadedSuccesfully. Exceptions, including the base SetKeysInfo throw, are logged and not
    /// rethrown.
    /// </summary>
    protected async Task HandleSWExchangeLoadProgressUpdate(SWExchangeLoadProgressDTO swExchangeLoadProgressDTO)
    {
        try
        {
            var updatedSWExchange = swExchangeLoadProgressDTO.ChangedExchange;
            if (updatedSWExchange == null || !updatedSWExchange.SWExchangeInfo.IsFullyLoadedAndReady || updatedSWExchange.SWExchangeInfo.LoadingStatus != SWExchangeLoadingStatus.LoadedSuccesfully)
            {
                return;
            }
            await SetKeysInfo(updatedSWExchange);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, "HandleSWExchangeLoadProgressUpdate");
        }
    }

    /// <summary>
    /// Derived classes must override this; the base version always throws.
    /// </summary>
    protected virtual Task SetKeysInfo(ISWExchange exchange)
    {
        throw new Exception("TransferViewModelBase SetKeysInfo was used instead of an override");
    }
    #endregion

    /// <summary>
    /// Besides returning the display string, this sets TransferredAmountRounded to show whether
    /// display rounding changed the value. A null amount returns an empty string and leaves the
    /// flag unchanged.
    /// </summary>
    protected string GetFormattedTransferredAmount(decimal? transferAmount)
    {
        if (!transferAmount.HasValue)
        {
            return string.Empty;
        }
        var roundedTransferAmount = transferAmount.Value.RoundDecimalForDisplay();
        if (roundedTransferAmount == transferAmount.Value)
        {
            TransferredAmountRounded = false;
        }
        else
        {
            TransferredAmountRounded = true;
        }
        return NumberUtils.ToNiceNumber(roundedTransferAmount);
    }

    /// <summary>
    /// A requested coin wins if the cache holds it; otherwise the coin with the largest
    /// UserCurrencyAvailable (null counted as 0) is chosen. With an empty cache Coin becomes null,
    /// which the constructor's filter ignores.
    /// </summary>
    protected void SetAutoSelectedCoin()
    {
        CoinViewModel coinToAutoSelect = null;
        if (_coinSourceCache.Items.Count > 0)
        {
            if (_specificCoin != null && _coinSourceCache.Items.Any(coin => coin.Name == _specificCoin))
            {
                coinToAutoSelect = _coinSourceCache.Items.First(coin => coin.Name == _specificCoin);
            }
            else
            {
                coinToAutoSelect = _coinSourceCache.Items.MaxBy(coin => coin.UserCurrencyAvailable.GetValueOrDefault());
            }
        }
        Coin = coinToAutoSelect;
    }

    /// <summary>
    /// A null or empty search matches every coin. Matching is case-insensitive through upper-casing
    /// both sides. An exception is logged and treated as no match.
    /// </summary>
    protected bool DoesCoinMatchSearch(CoinViewModel coin)
    {
        try
        {
            if (CoinSearchText == null || CoinSearchText == "")
            {
                return true;
            }
            return coin.Name.ToUpper().Contains(CoinSearchText.ToUpper());
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error(ex, "DoesCoinMatchSearch");
        }
        return false;
    }

    [RelayCommand]
    private async Task ShowCoinInfoMessage()
    {
        await ShowInfoMessage(CoinInfoMessage);
    }

    [RelayCommand]
    private async Task ShowAccountInfoMessage()
    {
        await ShowInfoMessage(AccountInfoMessage);
    }

    /// <summary>
    /// Unlike WaitForOverlayDialog, this does not wait for the service; if it is unavailable,
    /// nothing is shown.
    /// </summary>
    private async Task ShowInfoMessage(string message)
    {
        try
        {
            var overlayDialog = GetService<IOverlayDialogService>();
            if (overlayDialog != null)
            {
                await overlayDialog.ShowMessage("Transfer Information", message);
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, "ShowInfoMessage");
        }
    }
    
    [RelayCommand]
    private void CopyTransferableAmount()
    {
        try
        {
            // Fills in the coin's full base-currency balance; with no coin selected the amount
            // becomes null.
            TransferAmount = Coin?.BaseCurrencyAvailable;
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error(ex, "CopyTransferableAmount");
        }
    }

    /// <summary>
    /// Returns the message for the first failed check, or null when the transfer passes all three.
    /// The last check also catches an amount of exactly 0.
    /// </summary>
    protected string GetReasonTransferIsInvalid()
    {
        if(Coin == null)
        {
            return "Missing selected coin.";
        }
        if (!TransferAmount.HasValue)
        {
            return "Missing transfer amount";
        }
        if (TransferAmount <= 0)
        {
            return "Negative transfer amount";
        }
        return null;
    }

    /// <summary>
    /// Trace: the first coin seen is only recorded. Switching to a different coin resets the amount
    /// to 0. Re-raising the same coin clamps the amount to its balance, for example 5 with 3
    /// available becomes 3. A null balance makes the comparison false, so the amount is kept.
    /// </summary>
    private async Task HandleNewCoin()
    {
        await _walletTransferSelectionSemaphore.WaitAsync();
        try
        {
            // The step size follows the coin even when the amount logic below leaves
            // TransferAmount untouched.
            TransferAmountStepSize = GetTransferAmountStepSize();
            if (_prevCoinName == null)
            {
                _prevCoinName = Coin?.Name;
            }
            else
            {
                if (_prevCoinName != Coin?.Name)
                {
                    TransferAmount = 0;
                    _prevCoinName = Coin?.Name;
                }
                else if (TransferAmount > Coin?.BaseCurrencyAvailable)
                {
                    TransferAmount = Coin?.BaseCurrencyAvailable ?? 0;
                }
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, "HandleNewCoin");
        }
        finally
        {
            _walletTransferSelectionSemaphore.Release();
        }
    }

    /// <summary>
    /// Per-coin steps apply only when _swExchange (not UISWExchange) is a Bybit account. For
    /// example, XRP there steps by 0.01, while an unlisted coin or any other exchange uses
    /// 0.00000001.
    /// </summary>
    private decimal GetTransferAmountStepSize()
    {
        if(_swExchange == null || _swExchange.IBob.ExchangeName != ExchangeName.Bybit)
        {
            return 0.00000001M; // 8 decimal places;
        }
        switch (Coin?.Name)
        {
            case "BTC":
                return 0.00000001M; // 8 decimal places;
            case "ADA":
            case "USDC":
                return 0.000001M; // 6 decimal places;
            case "USDT":
            case "EOS":
                return 0.0001M; // 4 decimal places;
            case "XRP":
                return 0.01M; // 2 decimal places;
        }
        return 0.00000001M; // 8 decimal places;
    }
    
    [RelayCommand]
    private void Close()
    {
        try
        {
            // Cancelling signals everything observing CancellationToken that the dialog is
            // finished.
            _endDialogSource.Cancel();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error(ex, "Close");
        }
    }

    [RelayCommand]
    private void ReturnToMainTransferPage()
    {
        try
        {
            // Switches the view back from any secondary page to the main transfer page.
            OnMainTransferPage = true;
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error(ex, "ReturnToMainTransferPage");
        }
    }

    /// <summary>
    /// Clearing _prevCoinName makes the next HandleNewCoin treat its coin as the first one, so it
    /// only records the name and the 0 set here stays.
    /// </summary>
    protected void ResetTransferAmount()
    {
        _prevCoinName = null;
        TransferAmount = 0M;
    }


    #region IDisposable Support
    /// <summary>
    /// The source is cancelled before it is disposed, so token observers are told the dialog ended.
    /// </summary>
    public virtual void Dispose()
    {
        _endDialogSource?.Cancel();
        _endDialogSource?.Dispose();
    }
    #endregion
}
