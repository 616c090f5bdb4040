/*
 * Starts a local CoinGecko server app with set prices and points the engine's exchange REST base
 * address at it. It then fills in a custom-balance key dialog: Solana is picked through the coin
 * picker, given an amount of 2.5, saved, loaded and valued. The finally block sets the dialog
 * answer and the address back, since both live on the desk shared by the collection, and the
 * server app is disposed when the method ends.
 */
using CoinGeckoServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.ViewModels.ViewModels.CustomBalances;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;
using MITEVEX.WebService.Models;

namespace MITEVEX.ViewModels.Trading.Tests;

/// <summary>
/// A custom-balance key entered in the API key dialog: a coin picked from CoinGecko's market list
/// (the CoinGecko stand-in, pointed at by the exchanges' base-address setting), its amount entered,
/// the key saved and loaded, and the holding listed at the stand-in's price.
/// </summary>
[Collection(TradingDeskCollection.Name)]
public class CustomBalancesTests
{
    private readonly TradingDesk _desk;

    public CustomBalancesTests(TradingDesk desk)
    {
        _desk = desk;
    }

    [Fact]
    public async Task A_holding_picked_from_coingecko_is_saved_loaded_and_valued_at_its_price()
    {
        await using var coinGecko = CoinGeckoServerApp.Build(["--port", "0"]);
        await coinGecko.StartAsync();
        var prices = coinGecko.Services.GetRequiredService<CoinGeckoData>();
        // The prices agree with each other: 0.0025 BTC at 60,000 USD is 150 USD, the USD price of
        // SOL.
        prices.SetPrice("bitcoin", "btc", "Bitcoin", "usd", 60_000m);
        prices.SetPrice("solana", "sol", "Solana", "usd", 150m);
        prices.SetPrice("solana", "sol", "Solana", "btc", 0.0025m);
        var settingsService = _desk.Get<IEngineSettingsService>();
        var settings = settingsService.GetEngineSettingsClone();
        settings.ExchangeRestBaseAddress = coinGecko.Urls.First();
        settingsService.UpdateTo(settings);
        try
        {
            var key = new ApiKeyViewModel(_desk.Keys, _desk.Get<IBranTheBuilder>(), _desk.Get<IExecutionAlgoManager>(), ExchangeName.CustomBalance, false);
            var fields = Assert.IsType<CustomBalanceApiKeyFieldsViewModel>(key.ApiKeyFields);
            fields.AccountName = "Holdings";
            // Only the coin picker is handled. The handler waits for the picker's grid to list
            // Solana, selects that row, waits for the selection to reach SelectedCoin, and then
            // returns OK.
            _desk.Dialogs.Answer = async dialog =>
            {
                if (dialog.Content is not CoinGeckoCoinPickerViewModel picker)
                    return DialogResult.Yes;
                // The user picks Solana from the market list and presses OK.
                VirtualGrid.Common.IRowViewModel? Solana() => picker.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().FirstOrDefault(r => (r.Model as CoinGeckoMarketCoin)?.Id == "solana");
                await TradingDesk.Eventually(() => Solana() != null, "The picker did not list the stand-in's coins.");
                picker.DataGrid.SelectSingle((CoinGeckoMarketCoinViewModel)Solana()!);
                await TradingDesk.Eventually(() => picker.SelectedCoin?.Id == "solana", "Selecting the row did not pick the coin.");
                return DialogResult.OK;
            };
            await fields.AddBalanceCommand.ExecuteAsync(null);
            CustomBalanceEditorRow? Row() => fields.DataGrid.Rows.OfType<VirtualGrid.Common.IRowViewModel>().Select(r => r.Model).OfType<CustomBalanceEditorRow>().SingleOrDefault();
            // The failure message carries the number of balances in the editor.
            await TradingDesk.Eventually(() => Row() != null, $"The picked coin was not listed: {fields.GetBalances().Count}");
            var row = Row()!;
            Assert.Equal(("solana", "SOL"), (row.Balance.CoinGeckoId, row.Balance.Symbol));
            // Sets the row's amount to 2.5 before the key is saved, so the saved key carries it.
            await row.EditBalanceTask(2.5m);

            // AddToKeyFile gives back the stored key, which SubWay then loads like an exchange
            // key.
            var saved = await key.AddToKeyFile();
            Assert.NotNull(saved);
            await _desk.SubWay.LoadKey(saved);
            Assert.True(_desk.SubWay.TryGetSWExchangeInternal(saved.UniqueId, out var account), "The custom-balance key did not load.");

            await TradingDesk.Eventually(() => account.GetBalances().Any(b => b is { BaseCurrency: "SOL", BaseCurrency_WalletBalance: 2.5m }), "The holding was not listed.");
            // 2.5 SOL at 150 USD should come to 375. This is waited on separately from the
            // holding, since the value depends on the server's price.
            await TradingDesk.Eventually(() => account.GetBalances().Single(b => b.BaseCurrency == "SOL").UserCurrency_WalletBalance == 2.5m * 150m,
                $"The holding was not valued at its price: {account.GetBalances().Single(b => b.BaseCurrency == "SOL").UserCurrency_WalletBalance}", 10);
        }
        finally
        {
            _desk.Dialogs.Answer = _ => Task.FromResult<DialogResult?>(DialogResult.Yes);
            // Set back before the server app is disposed at the end of the method.
            settings.ExchangeRestBaseAddress = string.Empty;
            settingsService.UpdateTo(settings);
        }
    }
}
