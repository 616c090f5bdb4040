/*
 * Edits the custom coin balances attached to one key. Rows live in a cache keyed by each balance's
 * id, and the grid is connected to that cache so it shows every change. LoadBalances replaces the
 * rows with those stored for a key id. AddBalance appends a zero balance for a coin chosen in a
 * CoinGecko picker, and each row's callbacks edit or remove its balance in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using DynamicData;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.ViewModels.CustomBalances;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;

public partial class CustomBalanceApiKeyFieldsViewModel : ApiKeyFieldsViewModel
{
    private readonly IKeyFileManager _keyFileManager;
    /// <summary>
    /// Keyed by CustomBalanceId, so adding a balance whose id is already present replaces that row
    /// instead of duplicating it.
    /// </summary>
    private readonly SourceCache<CustomBalanceEditorRow, Guid> _rows = new(x => x.Balance.CustomBalanceId);

    public DataGridViewModel<CustomBalanceEditorRow, Guid, CustomBalanceEditorRowViewModel> DataGrid { get; }

    public CustomBalanceApiKeyFieldsViewModel(
        IBranTheBuilder branTheBuilder,
        ExchangeName exchangeName,
        ExchangeSite exchangeSite,
        Func<IOverlayDialogService> tryGetDialogService,
        IKeyFileManager keyFileManager)
        : base(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService)
    {
        _keyFileManager = keyFileManager;
        DataGrid = CustomBalanceEditorGridMetadata.CreateDataGrid()
            .Configure(settings =>
            {
                settings.ShowToolbox = false;
                settings.ShowHeader = false;
                settings.ShowColumnHeaders = true;
                settings.UserCanGroupColumns = false;
                settings.UserCanArrangeColumns = false;
                settings.ShowColumnSeparators = true;
            })
            .WithSelectionMode(GridSelectionMode.Ignore)
            .Connect(_rows);
        DataGrid.ResumeUpdates();
    }

    public void LoadBalances(string apiKeyUniqueId)
    {
        // A blank id returns without touching the rows, so any existing rows stay as they were.
        if (string.IsNullOrWhiteSpace(apiKeyUniqueId))
            return;

        ReplaceRows(_keyFileManager.GetCustomBalances(apiKeyUniqueId));
    }

    public IReadOnlyList<CustomBalanceDTO> GetBalances() =>
        _rows.Items.Select(x => x.Balance with { }).ToList();
    
    [RelayCommand]
    private async Task AddBalance()
    {
        try
        {
            // A result that does not implement ICoinGeckoBob throws here; the catch below logs the
            // exception and no row is added.
            var bob = await Services.DesktopServices.Subway.GetBob(ExchangeName.CoinGecko, ExchangeSite.Default, true) as ICoinGeckoBob 
                      ?? throw new InvalidOperationException("Custom balances require CoinGecko market data.");

            using var picker = new CoinGeckoCoinPickerViewModel(bob);
            // Cancelling, or confirming with no coin selected, returns without adding anything.
            // The picker is disposed when the method exits.
            if (await Services.DesktopServices.WindowDialogService.ShowDialog("Coin Picker", picker, "OK", "Cancel"
                    , new Core.ViewModels.Services.Dialogs.DialogSize(800, 800), new Core.ViewModels.Services.Dialogs.DialogSize(800, 500))
                != Core.ViewModels.ViewModels.Dialogs.DialogResult.OK
                || picker.SelectedCoin is not { } coin)
            {
                return;
            }

            // Each new balance gets a fresh id and starts at zero, and its symbol is upper-cased,
            // e.g. "btc" becomes "BTC".
            AddRow(new CustomBalanceDTO
            {
                CustomBalanceId = Guid.NewGuid(),
                CoinGeckoId = coin.Id,
                Name = coin.Name,
                Symbol = coin.Symbol.ToUpperInvariant(),
                CoinBalance = 0
            });
        }
        catch (Exception ex)
        {
            await MITEVEX.Utilities.GlobalServices.Logger.Error_UI(ex, nameof(AddBalance));
        }
    }
    
    private void ReplaceRows(IEnumerable<CustomBalanceDTO> balances)
    {
        // Clear and add run inside one Edit, so subscribers such as the grid receive a single
        // batch of changes rather than an empty state followed by the new rows.
        _rows.Edit(updater =>
        {
            updater.Clear();
            updater.AddOrUpdate(balances.Select(CreateRow));
        });
    }

    private void AddRow(CustomBalanceDTO balance)
    {
        _rows.AddOrUpdate(CreateRow(balance));
    }

    private CustomBalanceEditorRow CreateRow(CustomBalanceDTO balance) =>
        new(balance,
            EditBalance,
            EditDescription,
            Delete);

    private Task EditBalance(CustomBalanceEditorRow row, decimal? value)
    {
        // A cleared value (null) is stored as 0. The DTO is changed in place, so Refresh is needed
        // to tell the cache and the grid that the row changed.
        row.Balance.CoinBalance = value ?? 0;
        _rows.Refresh(row);
        return Task.CompletedTask;
    }

    private Task EditDescription(CustomBalanceEditorRow row, string? value)
    {
        // Blank input sets the description to null; other text is trimmed, e.g. "  cold wallet "
        // becomes "cold wallet".
        row.Balance.Description = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        _rows.Refresh(row);
        return Task.CompletedTask;
    }

    private Task Delete(CustomBalanceEditorRow row)
    {
        _rows.Remove(row.Balance.CustomBalanceId);
        return Task.CompletedTask;
    }

    public override void Dispose()
    {
        // The grid is disposed before the cache it is connected to, and then the base class drops
        // the credentials subscription.
        DataGrid.Dispose();
        _rows.Dispose();
        base.Dispose();
    }
}
