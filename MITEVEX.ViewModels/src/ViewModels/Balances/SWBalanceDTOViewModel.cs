/*
 * A balance row in a virtualized data grid. Each time the grid applies a row presentation, the row
 * copies the projected column values into read-only bindable properties, and it offers one change
 * observable per property. It also supplies its own context menu: details and currency conversion,
 * a "View NFT" viewer when the balance qualifies, and dialogs for internal and sub-account
 * transfers. The currency converter is a static shared by every instance and is read only when a
 * transfer command runs. Commands run their dialogs inside try/catch and send failures to the
 * global logger instead of throwing them on.
 */
using System.Collections.Concurrent;
using System.Windows.Input;
using ReactiveUI;
using ReactiveUI.Binding.Observables;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Common;
using MITEVEX.Core.ViewModels;
using MITEVEX.Core.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Common;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.Helpers;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.ViewModels.ViewModels.WalletTransfers;
using MITEVEX.WebService.Models;
using MITEVEX.ViewModels.ViewModels.NftModels;

namespace MITEVEX.ViewModels.ViewModels.Balances;

/// <summary>
/// Keyed by int over SWBalanceDTO records. Implementing IMenuItemsProvider lets the grid ask each
/// row for its context-menu entries through BuildMenuItems.
/// </summary>
public sealed class SWBalanceDTOViewModel : VirtualizedRowViewModel<SWBalanceDTO, int>, IMenuItemsProvider
{
    /// <summary>
    /// Static, so one converter serves every row. It stays null until SetServices runs and is read
    /// only at the moment a transfer view model is constructed.
    /// </summary>
    private static ITheCurrencyConverter? _currencyConverter;

    /// <summary>
    /// Replaces the converter for all instances, including rows created before this call, because
    /// transfer commands read the field when they execute rather than when the row is built.
    /// </summary>
    public static void SetServices(ITheCurrencyConverter currencyConverter)
    {
        _currencyConverter = currencyConverter;
    }

    /// <summary>
    /// Initial size of both transfer dialogs; the internal and sub-account transfer commands share
    /// this one value.
    /// </summary>
    private readonly DialogSize _walletTransferSize = new(400, 500);

    /// <summary>
    /// The NFT viewer opens at this size and cannot be shrunk below the minimum on the next line;
    /// it is also allowed to maximize.
    /// </summary>
    private static readonly DialogSize NftImageDialogSize = new(700, 700);
    private static readonly DialogSize NftImageDialogMinimumSize = new(400, 300);

    public SWBalanceDTOViewModel()
    {
        // Opens a details dialog for the record in Row.Tag. Failures are logged rather than
        // surfaced to the command.
        DetailsCommand = ReactiveCommand.CreateFromTask(async () =>
        {
            try
            {
                // Group rows get no details dialog; the command finishes without doing anything.
                if (!IsGroup)
                    await ContextMenuHelpers.ShowDetailsDialog(Row.Tag, "Balance Details", new DialogSize(600, 800));
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error(ex);
            }
        });
        // The NFT check runs again when the command executes, so the command stays safe to invoke
        // even if the row's data changed after the menu was built.
        ViewNftCommand = ReactiveCommand.CreateFromTask(ShowNftImageAsync);
    }

    public ICommand DetailsCommand { get; }
    public ICommand ViewNftCommand { get; }

    /// <summary>
    /// Returns nothing for group rows or when the grid has no selection. Otherwise it returns, in
    /// order: the details and conversion items, an optional "View NFT" item, "Internal Transfer"
    /// and "Sub-Account Transfer". Each entry acts on this row's Row, not on the whole selection.
    /// </summary>
    public IEnumerable<IMenuItemViewModel> BuildMenuItems(GridContext gridContext)
    {
        try
        {
            // Concat and Append defer work, so the chain is only walked when the caller enumerates
            // the returned sequence.
            var items = Enumerable.Empty<IMenuItemViewModel>();

            //Context menu items.
            if (gridContext.RowContext?.IsGroup == true || (gridContext.DataGridContext?.SelectionCount ?? 0) == 0)
                return items;

            // A fresh conversion command is created on every menu build and captures this
            // gridContext. When it runs, it does nothing if the grid context has become null.
            items = items.Concat(ContextMenuHelpers.GetDetailsAndCurrencyConversionMenuItems(DetailsCommand,
                ReactiveCommand.CreateFromTask(async () =>
                {
                    if (gridContext.DataGridContext is not null)
                        await ContextMenuHelpers.ShowConversionsDialog(Row, gridContext.DataGridContext);
                }))!);

            // Only the boolean result matters here; the dialog model is built again by
            // ShowNftImageAsync when the item is chosen.
            if (TryCreateNftImageDialogViewModel(Row, out _))
            {
                items = items.Append(new MenuItemViewModel
                {
                    Header = "View NFT",
                    IconResourceName = "iconShown",
                    Command = ViewNftCommand
                });
            }

            // The transfer commands are created fresh on each menu build and capture gridContext.
            // They only act when a DataGridContext is present at execution time.
            items = items.Concat([new MenuItemViewModel
            {
                Header = "Internal Transfer",
                IconResourceName = "iconTransfersOutline",
                Command = ReactiveCommand.CreateFromTask(async () =>
                {
                    try
                    {
                        if (gridContext.DataGridContext is not null)
                        {
                            // Row is read when the command runs, not when the menu was built, so
                            // the transfer uses whatever record the row holds at click time.
                            var balanceDTO = Row;
                            // Seeded with this balance's API key id, instrument kind and base
                            // currency so the transfer form opens already scoped to this account
                            // and coin.
                            var walletTransfer = new InternalTransferViewModel(_currencyConverter!);
                            walletTransfer.SetSpecificDetails(balanceDTO.ApiKeyUniqueId, balanceDTO.ExchangeInstrumentKind, balanceDTO.BaseCurrency);
                            // Awaits until the dialog closes. The dialog config receives the
                            // transfer view model's own cancellation token.
                            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
                            {
                                Title = "Internal Transfer",
                                Content = walletTransfer,
                                InitialSize = _walletTransferSize,
                                CancellationToken = walletTransfer.CancellationToken
                            });
                            // The transfer view model is disposed once the dialog has closed.
                            walletTransfer.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        await GlobalServices.Logger.Error(ex);
                    }
                })
            }]);

            // Same flow as the internal transfer, but it builds a SubAccountTransferViewModel with
            // the same three seed values.
            items = items.Concat([new MenuItemViewModel
            {
                Header = "Sub-Account Transfer",
                IconResourceName = "iconTransfersOutline",
                Command = ReactiveCommand.CreateFromTask(async () =>
                {
                    try
                    {
                        if (gridContext.DataGridContext is not null)
                        {
                            var balanceDTO = Row;
                            // Uses the shared static converter, like the internal transfer above.
                            var walletTransfer = new SubAccountTransferViewModel(_currencyConverter!);
                            walletTransfer.SetSpecificDetails(balanceDTO.ApiKeyUniqueId, balanceDTO.ExchangeInstrumentKind, balanceDTO.BaseCurrency);
                            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
                            {
                                Title = "Sub-Account Transfer",
                                Content = walletTransfer,
                                InitialSize = _walletTransferSize,
                                CancellationToken = walletTransfer.CancellationToken
                            });
                            walletTransfer.Dispose();
                        }
                    }
                    catch (Exception ex)
                    {
                        await GlobalServices.Logger.Error(ex);
                    }
                })
            }]);

            return items;
        }
        catch (Exception ex)
        {
            // Uses the synchronous Error_UI logger because BuildMenuItems is not async. Returning
            // an empty set means a failure shows no menu entries instead of breaking the grid.
            GlobalServices.Logger.Error_UI(ex);
            return [];
        }
    }

    /// <summary>
    /// Starts loading the image before showing the dialog, so the load runs while the window is
    /// open. When the dialog closes, the load is cancelled and awaited, and then the dialog model
    /// is disposed.
    /// </summary>
    private async Task ShowNftImageAsync()
    {
        try
        {
            // Group rows and non-NFT balances return without opening anything.
            if (IsGroup || !TryCreateNftImageDialogViewModel(Row, out var dialogViewModel))
                return;

            // The using declaration disposes the token source only after the finally block below
            // has cancelled it and awaited the load.
            using var cancellationTokenSource = new CancellationTokenSource();
            // Deliberately not awaited here; the load runs at the same time as the modal dialog.
            var loadImageTask = dialogViewModel!.LoadImageAsync(cancellationTokenSource.Token);

            try
            {
                await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
                {
                    Title = $"NFT - {dialogViewModel.DisplayName}",
                    Content = dialogViewModel,
                    InitialSize = NftImageDialogSize,
                    MinimumSize = NftImageDialogMinimumSize,
                    CanMaximize = true
                });
            }
            finally
            {
                // Cancel first, then await the load, so loading has stopped before Dispose runs on
                // the view model it writes into.
                cancellationTokenSource.Cancel();
                await loadImageTask;
                dialogViewModel.Dispose();
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex);
        }
    }

    /// <summary>
    /// A balance qualifies only when it is classified as NFT and has a non-blank image URL. For the
    /// display name, the base currency is tried first, then the display base currency, then the
    /// literal "NFT". Example: BaseCurrency "  " (blank) with SWDisplayBaseCurrency "ABC" gives the
    /// name "ABC"; if both are blank, the name is "NFT". The preview URL and both content types are
    /// passed through unchecked.
    /// </summary>
    private static bool TryCreateNftImageDialogViewModel(SWBalanceDTO balanceDTO, out NftImageDialogViewModel? viewModel)
    {
        viewModel = null;
        if (balanceDTO.Classification != CoinClassification.NFT || string.IsNullOrWhiteSpace(balanceDTO.NftImageUrl))
            return false;

        var itemName = !string.IsNullOrWhiteSpace(balanceDTO.BaseCurrency)
            ? balanceDTO.BaseCurrency
            : !string.IsNullOrWhiteSpace(balanceDTO.SWDisplayBaseCurrency)
                ? balanceDTO.SWDisplayBaseCurrency
                : "NFT";

        viewModel = new NftImageDialogViewModel(
            itemName,
            balanceDTO.NftImageUrl,
            balanceDTO.NftImageContentType,
            balanceDTO.NftPreviewUrl,
            balanceDTO.NftPreviewContentType);

        return true;
    }

    /// <summary>
    /// Every property below has a private setter and is assigned only in ApplyPresentationCore. The
    /// default! initializers silence nullable warnings until the first presentation is applied.
    /// </summary>
    public int UniqueId { get; private set; } = default!;
    public ExchangeName? Exchange { get; private set; } = default!;
    public ExchangeSite? Site { get; private set; } = default!;
    public string AccountName { get; private set; } = default!;
    public string AssetType { get; private set; } = default!;
    public string Coin { get; private set; } = default!;
    public CurrencyValue PriceInUserCurrency { get; private set; } = default!;
    public CurrencyValue UserCurrencyNav { get; private set; } = default!;
    public CurrencyValue UserCurrencyUPnl { get; private set; } = default!;
    public CurrencyValue BaseCurrencyWalletBalance { get; private set; } = default!;
    public CurrencyValue BaseCurrencyUPnl { get; private set; } = default!;
    public CurrencyValue BaseCurrencyNav { get; private set; } = default!;
    public CurrencyValue BtcUPnl { get; private set; } = default!;
    public CurrencyValue BtcNav { get; private set; } = default!;
    public CurrencyValue BaseCurrencyAvailable { get; private set; } = default!;
    public string? UserCurrency { get; private set; } = default!;
    public string BaseCurrency { get; private set; } = default!;
    public CurrencyValue UserCurrencyWalletBalance { get; private set; } = default!;
    public DateTime LastUpdateTimeUtc { get; private set; } = default!;
    public string? Classification { get; private set; } = default!;
    public string Network { get; private set; } = default!;
    public string? Protocol { get; private set; } = default!;
    public string ApiKeyUniqueId { get; private set; } = default!;

    /// <summary>
    /// Each Observe method builds a new PropertyObservable on every call, tied to this instance and
    /// matched by property name. The selector casts its source back to this type to read the
    /// current value.
    /// </summary>
    public IObservable<int> ObserveUniqueId() =>
        new PropertyObservable<int>(this, nameof(UniqueId), source => ((SWBalanceDTOViewModel)source).UniqueId, true);

    public IObservable<ExchangeName?> ObserveExchange() =>
        new PropertyObservable<ExchangeName?>(this, nameof(Exchange), source => ((SWBalanceDTOViewModel)source).Exchange, true);

    public IObservable<ExchangeSite?> ObserveSite() =>
        new PropertyObservable<ExchangeSite?>(this, nameof(Site), source => ((SWBalanceDTOViewModel)source).Site, true);

    public IObservable<string> ObserveAccountName() =>
        new PropertyObservable<string>(this, nameof(AccountName), source => ((SWBalanceDTOViewModel)source).AccountName, true);

    public IObservable<string> ObserveAssetType() =>
        new PropertyObservable<string>(this, nameof(AssetType), source => ((SWBalanceDTOViewModel)source).AssetType, true);

    public IObservable<string> ObserveCoin() =>
        new PropertyObservable<string>(this, nameof(Coin), source => ((SWBalanceDTOViewModel)source).Coin, true);

    /// <summary>
    /// This observable and two others (user-currency NAV and wallet balance) are typed
    /// CurrencyValue?, although the properties are declared CurrencyValue, so subscribers must
    /// accept the nullable type.
    /// </summary>
    public IObservable<CurrencyValue?> ObservePriceInUserCurrency() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(PriceInUserCurrency), source => ((SWBalanceDTOViewModel)source).PriceInUserCurrency, true);

    public IObservable<CurrencyValue?> ObserveUserCurrencyNav() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(UserCurrencyNav), source => ((SWBalanceDTOViewModel)source).UserCurrencyNav, true);

    public IObservable<CurrencyValue> ObserveUserCurrencyUPnl() =>
        new PropertyObservable<CurrencyValue>(this, nameof(UserCurrencyUPnl), source => ((SWBalanceDTOViewModel)source).UserCurrencyUPnl, true);

    public IObservable<CurrencyValue> ObserveBaseCurrencyWalletBalance() =>
        new PropertyObservable<CurrencyValue>(this, nameof(BaseCurrencyWalletBalance), source => ((SWBalanceDTOViewModel)source).BaseCurrencyWalletBalance, true);

    public IObservable<CurrencyValue> ObserveBaseCurrencyUPnl() =>
        new PropertyObservable<CurrencyValue>(this, nameof(BaseCurrencyUPnl), source => ((SWBalanceDTOViewModel)source).BaseCurrencyUPnl, true);

    public IObservable<CurrencyValue> ObserveBaseCurrencyNav() =>
        new PropertyObservable<CurrencyValue>(this, nameof(BaseCurrencyNav), source => ((SWBalanceDTOViewModel)source).BaseCurrencyNav, true);

    public IObservable<CurrencyValue> ObserveBtcUPnl() =>
        new PropertyObservable<CurrencyValue>(this, nameof(BtcUPnl), source => ((SWBalanceDTOViewModel)source).BtcUPnl, true);

    public IObservable<CurrencyValue> ObserveBtcNav() =>
        new PropertyObservable<CurrencyValue>(this, nameof(BtcNav), source => ((SWBalanceDTOViewModel)source).BtcNav, true);

    public IObservable<CurrencyValue> ObserveBaseCurrencyAvailable() =>
        new PropertyObservable<CurrencyValue>(this, nameof(BaseCurrencyAvailable), source => ((SWBalanceDTOViewModel)source).BaseCurrencyAvailable, true);

    public IObservable<string?> ObserveUserCurrency() =>
        new PropertyObservable<string?>(this, nameof(UserCurrency), source => ((SWBalanceDTOViewModel)source).UserCurrency, true);

    public IObservable<string> ObserveBaseCurrency() =>
        new PropertyObservable<string>(this, nameof(BaseCurrency), source => ((SWBalanceDTOViewModel)source).BaseCurrency, true);

    public IObservable<CurrencyValue?> ObserveUserCurrencyWalletBalance() =>
        new PropertyObservable<CurrencyValue?>(this, nameof(UserCurrencyWalletBalance), source => ((SWBalanceDTOViewModel)source).UserCurrencyWalletBalance, true);

    public IObservable<DateTime> ObserveLastUpdateTimeUtc() =>
        new PropertyObservable<DateTime>(this, nameof(LastUpdateTimeUtc), source => ((SWBalanceDTOViewModel)source).LastUpdateTimeUtc, true);

    public IObservable<string?> ObserveClassification() =>
        new PropertyObservable<string?>(this, nameof(Classification), source => ((SWBalanceDTOViewModel)source).Classification, true);

    public IObservable<string> ObserveNetwork() =>
        new PropertyObservable<string>(this, nameof(Network), source => ((SWBalanceDTOViewModel)source).Network, true);

    public IObservable<string?> ObserveProtocol() =>
        new PropertyObservable<string?>(this, nameof(Protocol), source => ((SWBalanceDTOViewModel)source).Protocol, true);

    public IObservable<string> ObserveApiKeyUniqueId() =>
        new PropertyObservable<string>(this, nameof(ApiKeyUniqueId), source => ((SWBalanceDTOViewModel)source).ApiKeyUniqueId, true);

    /// <summary>
    /// The base class runs first, then every property is refreshed from the projection through its
    /// cached column descriptor. Each GetProjectedValue type argument matches the value type
    /// declared on the corresponding descriptor below. replacedInstance is only forwarded to the
    /// base.
    /// </summary>
    protected override void ApplyPresentationCore(RowPresentation<SWBalanceDTO, int> projection, bool replacedInstance)
    {
        base.ApplyPresentationCore(projection, replacedInstance);
        UniqueId = projection.GetProjectedValue<int>(__UniqueIdColumn);
        Exchange = projection.GetProjectedValue<ExchangeName?>(__ExchangeColumn);
        Site = projection.GetProjectedValue<ExchangeSite?>(__SiteColumn);
        AccountName = projection.GetProjectedValue<string>(__AccountNameColumn);
        AssetType = projection.GetProjectedValue<string>(__AssetTypeColumn);
        Coin = projection.GetProjectedValue<string>(__CoinColumn);
        // Currency columns are read as non-nullable CurrencyValue even where the matching
        // observable is typed as nullable.
        PriceInUserCurrency = projection.GetProjectedValue<CurrencyValue>(__PriceInUserCurrencyColumn);
        UserCurrencyNav = projection.GetProjectedValue<CurrencyValue>(__UserCurrencyNavColumn);
        UserCurrencyUPnl = projection.GetProjectedValue<CurrencyValue>(__UserCurrencyUPnlColumn);
        BaseCurrencyWalletBalance = projection.GetProjectedValue<CurrencyValue>(__BaseCurrencyWalletBalanceColumn);
        BaseCurrencyUPnl = projection.GetProjectedValue<CurrencyValue>(__BaseCurrencyUPnlColumn);
        BaseCurrencyNav = projection.GetProjectedValue<CurrencyValue>(__BaseCurrencyNavColumn);
        BtcUPnl = projection.GetProjectedValue<CurrencyValue>(__BtcUPnlColumn);
        BtcNav = projection.GetProjectedValue<CurrencyValue>(__BtcNavColumn);
        BaseCurrencyAvailable = projection.GetProjectedValue<CurrencyValue>(__BaseCurrencyAvailableColumn);
        UserCurrency = projection.GetProjectedValue<string?>(__UserCurrencyColumn);
        BaseCurrency = projection.GetProjectedValue<string>(__BaseCurrencyColumn);
        UserCurrencyWalletBalance = projection.GetProjectedValue<CurrencyValue>(__UserCurrencyWalletBalanceColumn);
        LastUpdateTimeUtc = projection.GetProjectedValue<DateTime>(__LastUpdateTimeUtcColumn);
        // Classification here is the projected display string, separate from the enum value on the
        // DTO that the NFT check reads.
        Classification = projection.GetProjectedValue<string?>(__ClassificationColumn);
        Network = projection.GetProjectedValue<string>(__NetworkColumn);
        Protocol = projection.GetProjectedValue<string?>(__ProtocolColumn);
        ApiKeyUniqueId = projection.GetProjectedValue<string>(__ApiKeyUniqueIdColumn);
    }

    /// <summary>
    /// Column descriptors are cached once in static fields from the grid metadata and shared by
    /// every row instance. Each field's third type argument fixes the value type that
    /// ApplyPresentationCore must request for that column.
    /// </summary>
    private static readonly DisplayColumn<SWBalanceDTO, int, int> __UniqueIdColumn = SWBalanceGridMetadata.Columns.UniqueId;
    private static readonly DisplayColumn<SWBalanceDTO, int, ExchangeName?> __ExchangeColumn = SWBalanceGridMetadata.Columns.Exchange;
    private static readonly DisplayColumn<SWBalanceDTO, int, ExchangeSite?> __SiteColumn = SWBalanceGridMetadata.Columns.Site;
    private static readonly DisplayColumn<SWBalanceDTO, int, string> __AccountNameColumn = SWBalanceGridMetadata.Columns.AccountName;
    private static readonly DisplayColumn<SWBalanceDTO, int, string> __AssetTypeColumn = SWBalanceGridMetadata.Columns.AssetType;
    private static readonly DisplayColumn<SWBalanceDTO, int, string> __CoinColumn = SWBalanceGridMetadata.Columns.Coin;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __PriceInUserCurrencyColumn = SWBalanceGridMetadata.Columns.PriceInUserCurrency;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __UserCurrencyNavColumn = SWBalanceGridMetadata.Columns.UserCurrencyNav;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __UserCurrencyUPnlColumn = SWBalanceGridMetadata.Columns.UserCurrencyUPnl;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __BaseCurrencyWalletBalanceColumn = SWBalanceGridMetadata.Columns.BaseCurrencyWalletBalance;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __BaseCurrencyUPnlColumn = SWBalanceGridMetadata.Columns.BaseCurrencyUPnl;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __BaseCurrencyNavColumn = SWBalanceGridMetadata.Columns.BaseCurrencyNav;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __BtcUPnlColumn = SWBalanceGridMetadata.Columns.BtcUPnl;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __BtcNavColumn = SWBalanceGridMetadata.Columns.BtcNav;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __BaseCurrencyAvailableColumn = SWBalanceGridMetadata.Columns.BaseCurrencyAvailable;
    private static readonly DisplayColumn<SWBalanceDTO, int, string?> __UserCurrencyColumn = SWBalanceGridMetadata.Columns.UserCurrency;
    private static readonly DisplayColumn<SWBalanceDTO, int, string> __BaseCurrencyColumn = SWBalanceGridMetadata.Columns.BaseCurrency;
    private static readonly DisplayColumn<SWBalanceDTO, int, CurrencyValue> __UserCurrencyWalletBalanceColumn = SWBalanceGridMetadata.Columns.UserCurrencyWalletBalance;
    private static readonly DisplayColumn<SWBalanceDTO, int, DateTime> __LastUpdateTimeUtcColumn = SWBalanceGridMetadata.Columns.LastUpdateTimeUtc;
    private static readonly DisplayColumn<SWBalanceDTO, int, string?> __ClassificationColumn = SWBalanceGridMetadata.Columns.Classification;
    private static readonly DisplayColumn<SWBalanceDTO, int, string> __NetworkColumn = SWBalanceGridMetadata.Columns.Network;
    private static readonly DisplayColumn<SWBalanceDTO, int, string?> __ProtocolColumn = SWBalanceGridMetadata.Columns.Protocol;
    private static readonly DisplayColumn<SWBalanceDTO, int, string> __ApiKeyUniqueIdColumn = SWBalanceGridMetadata.Columns.ApiKeyUniqueId;
}
