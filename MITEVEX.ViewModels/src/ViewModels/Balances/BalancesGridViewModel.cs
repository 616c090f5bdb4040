/*
 * Builds and runs the balances grid. The constructor builds the grid from the balance metadata and
 * adds row filters, a column chooser and CSV export of a fixed column list. It also sets a header
 * view model that shares the balance source and the dust-filter object. InitializeAsync must run
 * after construction: it loads the saved layout keyed by TableConfigId, connects the grid to the
 * provider's cache and starts auto-saving. StopAsync tears down the auto-save subscription, the
 * dust object, the grid and the header.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Enums;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.DataGrid.VirtualizedDataGrid;

namespace MITEVEX.ViewModels.ViewModels.Balances;

[DataContract]
public class BalancesGridViewModel : GridViewModelBase, IDockableContent
{
    public const string Header = "Balances";
    public const string IconKey = "iconBitcoin";

    private readonly BalancesDTOSource _provider;
    private readonly DataGridConfigurationManager _dataGridConfigurationManager;
    private IDisposable? _autoSaveDisposable;
    /// <summary>
    /// One instance feeds the grid's row filter and the header view model, so both use the same
    /// dust setting. Dust is measured on UserCurrency_NAV.
    /// </summary>
    private readonly HideDustObservableObject<SWBalanceDTO> _hideDustObservableObject;

    /// <summary>
    /// Key for loading and auto-saving this grid's configuration. It is a required data member, so
    /// a restored view keeps its key and its saved layout instead of using a new Guid.
    /// </summary>
    [DataMember(IsRequired = true)]
    public Guid TableConfigId { get; set; } = Guid.NewGuid();

    public BalancesGridViewModel(
        BalancesDTOSource dtoSource,
        DataGridConfigurationManager dataGridConfigurationManager,
        ApiKeyWithExchangeSource apiKeyWithExchangeSource)
    {
        _provider = dtoSource;
        _dataGridConfigurationManager = dataGridConfigurationManager;

        _hideDustObservableObject = new HideDustObservableObject<SWBalanceDTO>(x => x.UserCurrency_NAV);

        // Rows failing IsNonZero are dropped by the prefilter. The dust filter then tests
        // IsAboveDustLevel and runs again whenever ReevaluateFilter signals. Account filtering
        // uses ApiKeyUniqueId. Coin filtering groups rows by display base currency, labels them
        // with GetCoinDisplayName and also uses Classification and NAV.
        DataGrid = SWBalanceGridMetadata.CreateDataGrid()
            .ConfigureRow(ConfigureRow)
            .WithPrefilter(x => x.IsNonZero())
            .WithFilter(_hideDustObservableObject.IsAboveDustLevel, _hideDustObservableObject.ReevaluateFilter)
            .WithAccountsFilter(apiKeyWithExchangeSource, x => x.ApiKeyUniqueId)
            .WithCoinFilter(
                x => x.SWDisplayBaseCurrency,
                GetCoinDisplayName,
                x => x.Classification,
                x => x.UserCurrency_NAV)
            .WithColumnChooser()
            .WithExportableColumns(
            [
                SWBalanceGridMetadata.Columns.Exchange,
                SWBalanceGridMetadata.Columns.Site,
                SWBalanceGridMetadata.Columns.AccountName,
                SWBalanceGridMetadata.Columns.AssetType,
                SWBalanceGridMetadata.Columns.Coin,
                SWBalanceGridMetadata.Columns.PriceInUserCurrency,
                SWBalanceGridMetadata.Columns.UserCurrencyNav,
                SWBalanceGridMetadata.Columns.UserCurrencyUPnl,
                SWBalanceGridMetadata.Columns.UserCurrencyWalletBalance,
                SWBalanceGridMetadata.Columns.BaseCurrencyNav,
                SWBalanceGridMetadata.Columns.BaseCurrencyUPnl,
                SWBalanceGridMetadata.Columns.BaseCurrencyWalletBalance,
                SWBalanceGridMetadata.Columns.BaseCurrencyAvailable,
                SWBalanceGridMetadata.Columns.BtcUPnl,
                SWBalanceGridMetadata.Columns.BtcNav,
                SWBalanceGridMetadata.Columns.UserCurrency,
                SWBalanceGridMetadata.Columns.BaseCurrency,
                SWBalanceGridMetadata.Columns.Classification,
                SWBalanceGridMetadata.Columns.Network,
                SWBalanceGridMetadata.Columns.Protocol,
            ])
            .WithCsvExportDialog(GetExportPathAsync);

        // The header gets the same source and dust object as the grid filters, so its controls
        // work on the same state.
        DataGrid.HeaderContent = new BalancesTableHeaderViewModel(apiKeyWithExchangeSource, _provider, _hideDustObservableObject);
    }

    private void ConfigureRow(SWBalanceDTOViewModel x)
    {
    }

    /// <summary>
    /// A label is always returned, never null: a non-blank CoinGeckoSymbol wins, then BaseCurrency,
    /// then an empty string. For example, a symbol of " " with BaseCurrency "ETH" gives "ETH".
    /// </summary>
    private static string GetCoinDisplayName(SWBalanceDTO dto)
    {
        if (!string.IsNullOrWhiteSpace(dto.CoinGeckoSymbol))
            return dto.CoinGeckoSymbol;

        return dto.BaseCurrency ?? string.Empty;
    }

    public Task InitializeAsync()
    {
        // The saved configuration is loaded before the grid connects to the cache.
        DataGrid
            .LoadConfiguration(_dataGridConfigurationManager, TableConfigId)
            .Connect(_provider.Cache);

        // The handle is kept so that StopAsync can end auto-saving. If StopAsync runs first, the
        // field is still null and the null-conditional skips it.
        _autoSaveDisposable = DataGrid.AutoSaveConfiguration(_dataGridConfigurationManager, TableConfigId);

        return Task.CompletedTask;
    }

    public Task StartAsync() => Task.CompletedTask;

    public Task StopAsync()
    {
        _autoSaveDisposable?.Dispose();
        _hideDustObservableObject.Dispose();
        DataGrid.Dispose();
        // The header is disposed only if it implements IDisposable.
        if (DataGrid.HeaderContent is IDisposable d)
            d.Dispose();

        return Task.CompletedTask;
    }
    public VirtualGrid.Avalonia.ViewModels.DataGridViewModel<SWBalanceDTO, int, SWBalanceDTOViewModel> DataGrid { get; }

    /// <summary>
    /// Gives the base class the typed grid as its untyped DataGridViewModel.
    /// </summary>
    protected override VirtualGrid.Avalonia.ViewModels.DataGridViewModel DataGridBase => DataGrid;
}
