/*
 * Shows account details for a trade ticket: it follows the exchange account and instrument picked
 * in an InstrumentSelectionService, keeps that account's positions in a keyed cache, and reads
 * available balances for the current instrument. Positions flow from the cache through a filter,
 * rebuilt on each instrument change, into sorted PositionSizeViewModelItem rows bound on the main
 * thread. Balance callbacks go into a subject that is sampled before balances are re-read.
 * SelectAccount swaps the delta subscriptions, and `_selectedAccount` and SelectedInstrument are
 * the shared state that every refresh checks before it writes results.
 */
using System.Collections.ObjectModel;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using DynamicData.Binding;
using ReactiveUI;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.Helpers;
using MITEVEX.ViewModels.ViewModels.Instruments;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.DMA.TradeTicket.AccountInstrumentInformation;

public partial class AccountInformationViewModel : ViewModelBase, IDisposable
{
    /// <summary>
    /// Holds every pipeline subscription built in the constructor. Its IsDisposed flag also tells
    /// ShowEditAccountInstrumentDialog whether the view model is still alive.
    /// </summary>
    private readonly global::System.Reactive.Disposables.CompositeDisposable _disposables = new global::System.Reactive.Disposables.CompositeDisposable();
    /// <summary>
    /// Turns the balance callbacks into an observable so the constructor can rate-limit them with
    /// Sample.
    /// </summary>
    private readonly global::System.Reactive.Subjects.Subject<SWBalanceNotification> _balanceSubject = new global::System.Reactive.Subjects.Subject<SWBalanceNotification>();
    /// <summary>
    /// Keyed by UniqueId, so an AddOrUpdate with an id already present replaces that entry, and
    /// Remove in OnPositions matches by the same key.
    /// </summary>
    private readonly SourceCache<SWPositionDTO, int> _positions = new SourceCache<SWPositionDTO, int>((SWPositionDTO position) => position.UniqueId);
    private readonly ObservableCollectionExtended<PositionSizeViewModelItem> _positionSizeSource = new ObservableCollectionExtended<PositionSizeViewModelItem>();
    private readonly ReadOnlyObservableCollection<PositionSizeViewModelItem> _positionSizes;
    /// <summary>
    /// The account whose balance and position deltas are subscribed. It is replaced only in
    /// SelectAccount and is null when no account resolved.
    /// </summary>
    private MITEVEX.Models.Interfaces.ISWExchange _selectedAccount;
    [ObservableProperty]
    public partial InstrumentViewModel SelectedInstrument { get; private set; }
    [ObservableProperty]
    public partial CurrencyValueViewModelItem DerivativeAvailableBalance { get; private set; } = new CurrencyValueViewModelItem(default(decimal?), "");
    [ObservableProperty]
    public partial CurrencyValueViewModelItem SpotAvailableBalance1 { get; private set; } = new CurrencyValueViewModelItem(default(decimal?), "");
    [ObservableProperty]
    public partial CurrencyValueViewModelItem SpotAvailableBalance2 { get; private set; } = new CurrencyValueViewModelItem(default(decimal?), "");
    [ObservableProperty]
    public partial bool PrivacyMode { get; private set; }

    public ReadOnlyObservableCollection<PositionSizeViewModelItem> PositionSizes => _positionSizes;
    public ICommand SetQuantityCommand { get; init; }

    public AccountInformationViewModel(InstrumentSelectionService dmaSelection, ICommand setQuantityCommand)
    {
        SetQuantityCommand = setQuantityCommand;
        _positionSizes = new ReadOnlyObservableCollection<PositionSizeViewModelItem>(_positionSizeSource);
        // The predicate is rebuilt on every SelectedInstrument change, and Filter then re-checks
        // all cached positions against it. A position passes only for a non-spot instrument with
        // the same SymbolSW, a nonzero quantity and a side allowed by the instrument's
        // PositionMode.
        IObservable<Func<SWPositionDTO, bool>> positionFilter = from instrument in this.WhenAnyValue(x => x.SelectedInstrument)
                                                                select (Func<SWPositionDTO, bool>)((SWPositionDTO position) => instrument != null && instrument.InstrumentKind != InstrumentKind.SpotPair && position.SymbolSW == instrument.SymbolSW && position.QuantityExchange != 0m && PositionSideMatchesMode(position.PositionSide, instrument.PositionMode));
        // Filtered positions become display rows, move to the main thread, and are sorted
        // ascending by PositionSide and bound into `_positionSizeSource`.
        DisposableExtensions.DisposeWith(global::System.ObservableExtensions.Subscribe(DynamicData.ObservableCacheEx.SortAndBind<PositionSizeViewModelItem, int>(global::System.Reactive.Linq.Observable.ObserveOn<IChangeSet<PositionSizeViewModelItem, int>>(DynamicData.ObservableCacheEx.Transform<PositionSizeViewModelItem, SWPositionDTO, int>(DynamicData.ObservableCacheEx.Filter<SWPositionDTO, int>(_positions.Connect(null, true), positionFilter, true), (SWPositionDTO position) => new PositionSizeViewModelItem(position.UniqueId, GetPositionLabel(position.PositionSide), position.PositionSide, position.QuantityExchange, position.QuantityExchangeUnit), (IObservable<Func<SWPositionDTO, bool>>)null), global::ReactiveUI.RxApp.MainThreadScheduler), _positionSizeSource, DynamicData.Binding.SortExpressionComparer<PositionSizeViewModelItem>.Ascending((PositionSizeViewModelItem position) => position.PositionSide))), _disposables);
        // A null selection or an id that cannot be resolved maps to a null account, which
        // SelectAccount treats as clearing the panel. The async lambda's Task is discarded, so
        // this pipeline does not wait for one SelectAccount call to finish before starting the
        // next.
        DisposableExtensions.DisposeWith(global::System.ObservableExtensions.Subscribe(global::System.Reactive.Linq.Observable.Select(global::System.Reactive.Linq.Observable.Select(dmaSelection.SelectedExchangeAccountChanged, (global::System.Nullable<global::System.ValueTuple<ApiKeyDTO, MITEVEX.WebService.Models.ExchangeName>> x) => TryGetAccount((x.HasValue ? x.GetValueOrDefault().Item1 : null)?.UniqueId)), async (MITEVEX.Models.Interfaces.ISWExchange x) =>
        {
            await SelectAccount(x);
        })), _disposables);
        // BindTo writes the private setter through the generated helper at the end of the class.
        DisposableExtensions.DisposeWith(global::System.Reactive.Linq.Observable.ObserveOn<InstrumentViewModel>(dmaSelection.SelectedInstrumentChanged, global::ReactiveUI.RxApp.MainThreadScheduler).BindTo(this, x => x.SelectedInstrument), _disposables);
        // Null instruments also reach UpdateAvailableBalances, which returns early for them.
        DisposableExtensions.DisposeWith(global::System.ObservableExtensions.Subscribe(global::System.Reactive.Linq.Observable.Select(this.WhenAnyValue(x => x.SelectedInstrument), async (InstrumentViewModel x) =>
        {
            await UpdateAvailableBalances();
        })), _disposables);
        // Sample passes at most one notification per 250 ms window. The notification's content is
        // ignored and serves only as a trigger to re-read balances.
        DisposableExtensions.DisposeWith(global::System.ObservableExtensions.Subscribe(global::System.Reactive.Linq.Observable.Select(global::System.Reactive.Linq.Observable.ObserveOn<SWBalanceNotification>(global::System.Reactive.Linq.Observable.Sample<SWBalanceNotification>(_balanceSubject, global::System.TimeSpan.FromMilliseconds(250.0)), global::ReactiveUI.RxApp.MainThreadScheduler), async (SWBalanceNotification x) =>
        {
            await UpdateAvailableBalances();
        })), _disposables);
        // Subscribes first and then applies a clone of the current settings, so PrivacyMode is set
        // at construction and kept up to date afterwards.
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Subscribe, UpdateSettings);
        UISettingsDTO uISettingsClone = DesktopServices.UISettingsService.GetUISettingsClone();
        UpdateSettings(uISettingsClone);
    }

    /// <summary>
    /// Returns null for an empty id or when Subway has no exchange under that id.
    /// </summary>
    private MITEVEX.Models.Interfaces.ISWExchange TryGetAccount(string uniqueAccountId)
    {
        if (string.IsNullOrEmpty(uniqueAccountId))
        {
            return null;
        }
        if (!DesktopServices.Subway.TryGetSWExchange(uniqueAccountId, out var swExchange))
        {
            return null;
        }
        return swExchange;
    }

    /// <summary>
    /// The old handlers are detached before the cache is cleared. The field is assigned before any
    /// await, so OnPositions starts accepting the new account's notifications right away. The
    /// position snapshot is loaded before the position delta subscription.
    /// </summary>
    private async global::System.Threading.Tasks.Task SelectAccount(MITEVEX.Models.Interfaces.ISWExchange account)
    {
        if (_selectedAccount != null)
        {
            await _selectedAccount.SubscribeToBalanceDeltas(SWSubscribeType.Unsubscribe, OnBalances);
            await _selectedAccount.SubscribeToPositionsDeltas(SWSubscribeType.Unsubscribe, OnPositions);
        }
        // Cleared before the null check, so selecting no account leaves no position rows.
        DynamicData.ObservableCacheEx.Clear<SWPositionDTO, int>(_positions);
        _selectedAccount = account;
        if (account == null)
        {
            return;
        }
        await account.SubscribeToBalanceDeltas(SWSubscribeType.Subscribe, OnBalances);
        DynamicData.ObservableCacheEx.AddOrUpdate<SWPositionDTO, int>(_positions, account.GetPositions());
        await account.SubscribeToPositionsDeltas(SWSubscribeType.Subscribe, OnPositions);
    }

    private global::System.Threading.Tasks.Task OnBalances(MITEVEX.Models.EngineModels.SWBalanceNotification notification)
    {
        _balanceSubject.OnNext(notification);
        return global::System.Threading.Tasks.Task.CompletedTask;
    }

    private global::System.Threading.Tasks.Task OnPositions(MITEVEX.Models.EngineModels.SWPositionNotification notification)
    {
        // Deltas from any key other than the current account's are dropped. With no account
        // selected the left side is null, so any notification carrying a non-null id is ignored.
        if (_selectedAccount?.SWExchangeInfo.KeyDTO.UniqueId != notification.ApiKeyUniqueId)
        {
            return global::System.Threading.Tasks.Task.CompletedTask;
        }
        // Edit applies the additions and the removals as one change set, so the filter and the
        // bound rows update once.
        _positions.Edit(delegate (ISourceUpdater<SWPositionDTO, int> cache)
        {
            cache.AddOrUpdate(notification.AddedOrUpdated);
            cache.Remove(notification.Deleted);
        });
        return global::System.Threading.Tasks.Task.CompletedTask;
    }

    /// <summary>
    /// Net mode accepts only Net positions, and LongShort accepts Long or Short. Any other mode
    /// matches nothing, so no rows are shown.
    /// </summary>
    private static bool PositionSideMatchesMode(PositionSide side, PositionMode mode)
    {
        return mode switch
        {
            PositionMode.Net => side == PositionSide.Net,
            PositionMode.LongShort => side is PositionSide.Long or PositionSide.Short,
            _ => false,
        };
    }

    /// <summary>
    /// A side outside the three known ones gets an empty label.
    /// </summary>
    private static string GetPositionLabel(PositionSide side)
    {
        return side switch
        {
            PositionSide.Net => "Net Position:",
            PositionSide.Long => "Long Position:",
            PositionSide.Short => "Short Position:",
            _ => string.Empty,
        };
    }

    [RelayCommand]
    private async global::System.Threading.Tasks.Task ShowEditAccountInstrumentDialog()
    {
        try
        {
            // The instrument is captured once so that after the await the code can tell whether
            // the selection changed or the view model was disposed during the refresh. In that
            // case the dialog is skipped.
            InstrumentViewModel workingInstrument = SelectedInstrument;
            if (_disposables.IsDisposed || workingInstrument == null)
            {
                return;
            }
            IOverlayDialogService dialogService = GetService<IOverlayDialogService>(OverlayScope.Window);
            if (dialogService == null)
            {
                return;
            }
            ApiKeyDTO? apiKey = workingInstrument.ApiKey;
            if (apiKey != null)
            {
                // Active interest is refreshed before the dialog opens, and only for instruments
                // that carry an API key.
                await DesktopServices.InstrumentsService.RefreshActiveInterestAsync(apiKey);
            }
            if (!_disposables.IsDisposed && workingInstrument == SelectedInstrument)
            {
                await dialogService.ShowMessage("", new AdjustAccountInstrumentViewModel(workingInstrument), "OK", null, "Cancel", default(global::System.Nullable<global::System.Threading.CancellationToken>));
            }
        }
        catch (global::System.Exception ex)
        {
            // Errors are logged rather than rethrown, so the command never faults the caller.
            await GlobalServices.Logger.Error_UI(ex, "ShowEditAccountInstrumentDialog");
        }
    }

    /// <summary>
    /// Returns without touching the displayed values when there is no account or instrument, or
    /// when the instrument is not an account instrument, so earlier figures stay on screen.
    /// </summary>
    private async global::System.Threading.Tasks.Task UpdateAvailableBalances()
    {
        if (_selectedAccount == null)
        {
            return;
        }
        InstrumentViewModel? selectedInstrument = SelectedInstrument;
        if (selectedInstrument == null || !selectedInstrument.IsAccountInstrument)
        {
            return;
        }
        AvailableBalanceDTO balance = await _selectedAccount.GetAvailableBalanceForTrading(selectedInstrument.SymbolSW);
        // A balance read for an instrument no longer selected is discarded.
        if (selectedInstrument != SelectedInstrument)
        {
            return;
        }
        // A spot pair fills both currency balances, and any other kind fills only the derivative
        // balance, taken from the first balance fields.
        if (selectedInstrument.InstrumentKind == InstrumentKind.SpotPair)
        {
            SpotAvailableBalance1 = new CurrencyValueViewModelItem(balance.AvailableBalance1, balance.AvailableBalance1Currency);
            SpotAvailableBalance2 = new CurrencyValueViewModelItem(balance.AvailableBalance2, balance.AvailableBalance2Currency);
        }
        else
        {
            DerivativeAvailableBalance = new CurrencyValueViewModelItem(balance.AvailableBalance1, balance.AvailableBalance1Currency);
        }
    }

    private global::System.Threading.Tasks.Task UpdateSettings(UISettingsDTO settings)
    {
        // The write is queued through the platform dispatcher rather than done inline on the
        // callback's thread.
        PlatformServices.Dispatcher.Post(delegate
        {
            PrivacyMode = settings.PrivacyMode;
        });
        return global::System.Threading.Tasks.Task.CompletedTask;
    }

    public void Dispose()
    {
        // Pipelines end first so that no further updates reach the bound collections. The
        // unsubscribe Tasks below are not awaited.
        _disposables?.Dispose();
        _selectedAccount?.SubscribeToBalanceDeltas(SWSubscribeType.Unsubscribe, OnBalances);
        _selectedAccount?.SubscribeToPositionsDeltas(SWSubscribeType.Unsubscribe, OnPositions);
        _positions.Dispose();
        DesktopServices.UISettingsService.SubscribeToSettingsChanged(SWSubscribeType.Unsubscribe, UpdateSettings);
    }
}

public partial class AccountInformationViewModel
{
    /// <summary>
    /// Lets the generated BindTo code set a property whose setter is private.
    /// </summary>
    internal static void __SWBindingSet_SelectedInstrument(AccountInformationViewModel host, InstrumentViewModel value)
    {
        host.SelectedInstrument = value;
    }
}
