/*
 * Opens the settings dialog through SettingsViewModel.ShowUserSettingsDialog, with
 * desk.Dialogs.Answer acting as the user. The callback gets the GenericDialogViewModel holding the
 * SettingsViewModel, edits its pages and presses Yes (OK) or No (Cancel) itself. The test then
 * reads the result back through the settings services or from the file on disk. Some tests replace
 * ISubWay so that GetBob, which supplies the currency list, fails or never finishes. Theme,
 * currency, privacy mode and the Telegram token are saved as they change. So several tests wait
 * for the stored value before pressing a button, and press it in a finally so the awaited dialog
 * always closes.
 */
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Toasts;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.ViewModels.Settings;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The settings dialog: values changed on its pages are saved on Save and Close, kept on disk, and
/// shown again when the dialog reopens; Cancel puts the earlier values back.
/// </summary>
public class SettingsTests
{
    /// <summary>
    /// Fails the test unless the dialog shows a SettingsViewModel, then returns it typed.
    /// </summary>
    private static SettingsViewModel Settings(GenericDialogViewModel dialog) => Assert.IsType<SettingsViewModel>(dialog.Content);

    [Fact]
    public async Task ValuesChangedOnThePagesAreSavedAndShownAgain()
    {
        await using var desk = await Desk.StartAsync();
        // Runs while ShowUserSettingsDialog is awaited; after pressing Yes it returns null as the
        // dialog's result.
        desk.Dialogs.Answer = async dialog =>
        {
            var settings = Settings(dialog);
            // The page passed to ShowUserSettingsDialog is the one selected when the dialog opens.
            Assert.Equal(SettingsViewPage.TradeConfirmations, settings.SelectedPage);
            settings.GeneralPage.PrivacyMode = true;
            settings.InputBoxesPage.QuickFillIncrement1 = 5m;
            settings.TradingPage.DefaultMaxSlippage = 2m; // per cent
            settings.AlgoDefaultsPage.LimitChaseMinClip = 0.07m;
            settings.TradeConfirmationsPage.ConfirmQuickTrade = false;
            settings.ToastNotificationsPage.MaxToastCount = 20;
            settings.TelegramBotPage.TelegramBotToken = "123:abc";
            settings.HotKeysPage.IsHotKeysEnabled = false;
            await dialog.YesCommand.ExecuteAsync(null);
            return null;
        };

        await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.TradeConfirmations);

        var ui = desk.Get<IUISettingsService>().GetUISettingsClone();
        Assert.True(ui.PrivacyMode);
        // The first quick-fill increment is stored as the first entry of QuickTradeQuantities.
        Assert.Equal(5m, ui.QuickTradeQuantities![0]);
        // The 2 per cent entered on the Trading page is stored as the fraction 0.02.
        Assert.Equal(0.02m, ui.MaxSlippageForMarketOrders);
        Assert.False(ui.ConfirmQuickTrade);
        // At most eight toasts show at once.
        Assert.Equal(8, ui.MaxToastNotificationCount);
        Assert.False(ui.HotKeysEnabled);
        // Algo defaults go to the trading defaults service, not to the UI settings.
        Assert.Equal(0.07m, desk.Get<ITradingDefaultsSettingsService>().GetTradingDefaultsClone().LimitChaseMinClipSize);
        // The bot token is kept in the engine settings' TelegramSecrets.
        Assert.Equal("123:abc", desk.Get<IEngineSettingsService>().GetEngineSettingsClone().TelegramSecrets.BotToken);
        // Reads the UI settings file itself, showing the save reached disk and not only the
        // service's copy.
        Assert.Contains("\"PrivacyMode\":true", File.ReadAllText(FilePathService.GetUISettingsFilePath()));

        // Reopened, the dialog shows the saved values; Cancel leaves them as they are.
        desk.Dialogs.Answer = async dialog =>
        {
            var settings = Settings(dialog);
            Assert.True(settings.GeneralPage.PrivacyMode);
            // The page shows the capped 8, not the 20 entered earlier.
            Assert.Equal(8, settings.ToastNotificationsPage.MaxToastCount);
            Assert.Equal(0.07m, settings.AlgoDefaultsPage.LimitChaseMinClip);
            settings.TradeConfirmationsPage.ConfirmOrderPlacement = false;
            // The dialog's second button, "Cancel".
            Assert.Equal("Cancel", dialog.NoText);
            await dialog.NoCommand.ExecuteAsync(null);
            return null;
        };
        await SettingsViewModel.ShowUserSettingsDialog();

        // ConfirmOrderPlacement was switched off before Cancel; it is back to its stored true.
        Assert.True(desk.Get<IUISettingsService>().GetUISettingsClone().ConfirmOrderPlacement);
        // One dialog per call and no other window, such as a confirmation, was shown.
        Assert.Equal(2, desk.Dialogs.Shown.Count);
    }

    [Fact]
    public async Task PrivacyModeIsSavedWithTheOtherSettingsKeptWhenTheCurrencyListCannotBeHad()
    {
        // The dialog asks the exchanges for its currency list first; here none can be had.
        await using var desk = await Desk.StartAsync(services => services.AddSingleton(Stub<ISubWay>.Create(
            ("GetBob", () => Task.FromException<IBob>(new InvalidOperationException("No exchange for the currency list."))))));
        desk.Dialogs.Answer = async dialog =>
        {
            Settings(dialog).GeneralPage.PrivacyMode = true;
            await dialog.YesCommand.ExecuteAsync(null);
            return null;
        };

        await SettingsViewModel.ShowUserSettingsDialog();

        var ui = desk.Get<IUISettingsService>().GetUISettingsClone();
        Assert.True(ui.PrivacyMode);
        // DarkTheme and ConfirmOrderPlacement keep their defaults, so saving with a failed
        // currency list did not reset the other settings.
        Assert.True(ui.DarkTheme);
        Assert.True(ui.ConfirmOrderPlacement);
    }

    [Fact]
    public async Task Cancel_puts_the_engine_settings_file_back_as_it_was()
    {
        // The currency list's exchange can't be reached, as on a machine without internet.
        await using var desk = await Desk.StartAsync(services => services.AddSingleton(Stub<ISubWay>.Create(
            ("GetBob", () => Task.FromException<IBob>(new HttpRequestException("Name or service not known"))))));
        var engine = desk.Get<IEngineSettingsService>();
        var before = engine.GetEngineSettingsClone();
        // Values other than the defaults are saved first, so that Cancel has a non-default file to
        // restore.
        before.TelegramEnabled = true;
        before.TelegramBotApiBaseAddress = "http://127.0.0.1:5090";
        before.RecentApiKeyFilePaths = ["keys.json"];
        before.TelegramSecrets.BotToken = "1:old";
        engine.UpdateTo(before);
        var file = FilePathService.GetEngineSettingsFilePath();
        // The secrets are stored encrypted afresh on every save; their text is compared below.
        static string WithoutCiphertext(string json) => Regex.Replace(json, "\"TelegramSecretsEncrpted\":\"[^\"]*\"", "");
        // The baseline file text, taken before the dialog opens.
        var text = WithoutCiphertext(File.ReadAllText(file));

        desk.Dialogs.Answer = async dialog =>
        {
            var settings = Settings(dialog);
            settings.TelegramBotPage.TelegramBotToken = "2:new";
            settings.TelegramBotPage.TelegramBotEnabled = false;
            settings.GeneralPage.HideDustValue = 5m;
            try
            {
                // The token and the switch are saved as they change.
                await Desk.Until(() => engine.GetEngineSettingsClone() is { TelegramSecrets.BotToken: "2:new", TelegramEnabled: false });
            }
            finally
            {
                await dialog.NoCommand.ExecuteAsync(null);
            }
            return null;
        };
        await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.TelegramBot);

        // The whole engine settings file, apart from the ciphertext, matches the text from before
        // the dialog opened.
        Assert.Equal(text, WithoutCiphertext(File.ReadAllText(file)));
        Assert.Equal("1:old", engine.GetEngineSettingsClone().TelegramSecrets.BotToken);
    }

    [Fact]
    public async Task Ok_and_Cancel_keep_the_stored_settings_while_the_currency_list_is_still_on_its_way()
    {
        // The currency list's exchange does not answer before the user closes the dialog.
        await using var desk = await Desk.StartAsync(services => services.AddSingleton(Stub<ISubWay>.Create(
            ("GetBob", () => new TaskCompletionSource<IBob>().Task))));
        var ui = desk.Get<IUISettingsService>();
        // Privacy mode and the bot token are stored before the dialog opens, so both buttons can
        // be checked against them.
        await ui.UpdateTo(ui.GetUISettingsClone() with { PrivacyMode = true });
        var engine = desk.Get<IEngineSettingsService>();
        var stored = engine.GetEngineSettingsClone();
        stored.TelegramSecrets.BotToken = "1:old";
        engine.UpdateTo(stored);

        foreach (var button in new[] { "OK", "Cancel" })
        {
            var shown = false;
            desk.Dialogs.Answer = async dialog =>
            {
                // Records what the General page shows when opened, while the list is still
                // pending.
                shown = Settings(dialog).GeneralPage.PrivacyMode;
                await (button == "OK" ? dialog.YesCommand : dialog.NoCommand).ExecuteAsync(null);
                return null;
            };
            await SettingsViewModel.ShowUserSettingsDialog();

            // The button name is the assertion message, so a failure says whether OK or Cancel
            // lost the value.
            Assert.True(ui.GetUISettingsClone().PrivacyMode, button);
            Assert.Equal("1:old", engine.GetEngineSettingsClone().TelegramSecrets.BotToken);
            // The web service address is still the one Desk set at start-up.
            Assert.Equal(desk.SignInServiceUrl, engine.GetEngineSettingsClone().WebServiceBaseAddress);
            Assert.True(shown, button);
        }
    }

    [Fact]
    public async Task Orderbook_quantity_rows_added_before_the_theme_is_switched_are_saved_on_OK()
    {
        await using var desk = await Desk.StartAsync();
        var ui = desk.Get<IUISettingsService>();
        desk.Dialogs.Answer = async dialog =>
        {
            var settings = Settings(dialog);
            settings.TradingPage.AddQuantityCommand.Execute(null);
            // AddQuantityCommand appends a row; the new last row is given 500.
            settings.TradingPage.QuantityOrderbookQuantities.Last().Quantity = 500m;
            try
            {
                // The theme is saved as it changes.
                settings.GeneralPage.DarkTheme = false;
                // The theme change is saved at once; the OK in finally must then still include the
                // added row.
                await Desk.Until(() => !ui.GetUISettingsClone().DarkTheme);
            }
            finally
            {
                await dialog.YesCommand.ExecuteAsync(null);
            }
            return null;
        };

        await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.Trading);

        // The 500 row comes first in the stored list, ahead of the four default rows, though it
        // was added last.
        Assert.Equal([500m, 1_000m, 10_000m, 100_000m, 250_000m], ui.GetUISettingsClone().QuantityOrderbookQuantities!);
    }

    [Fact]
    public async Task Restore_default_configuration_shows_the_orderbook_rows_in_the_default_currency()
    {
        // Toast services are registered for this desk only.
        await using var desk = await Desk.StartAsync(services => services
            .AddSingleton<ToastOptions>()
            .AddSingleton(Stub<IToastService>.Create()));
        var engine = desk.Get<IEngineSettingsService>();
        List<string> rowCurrencies = [];
        desk.Dialogs.Answer = async dialog =>
        {
            // Restore asks for confirmation in a second dialog with this title. The same callback
            // answers it with Yes while the outer call is still awaiting ResetToDefaultCommand.
            if (dialog.Title == "Restore Default Configuration")
            {
                await dialog.YesCommand.ExecuteAsync(null);
                return null;
            }
            var settings = Settings(dialog);
            try
            {
                // The currency is saved as it changes.
                settings.GeneralPage.SelectedCurrency = "EUR";
                // Waits for EUR to be stored, so the reset has a non-default currency to undo.
                await Desk.Until(() => engine.GetUserBaseCurrency() == "EUR");
                await settings.ResetToDefaultCommand.ExecuteAsync(null);
                // Row currencies are captured right after the reset, before OK is pressed.
                rowCurrencies = settings.TradingPage.QuantityOrderbookQuantities.Select(x => x.UserCurrency).ToList();
            }
            finally
            {
                await dialog.YesCommand.ExecuteAsync(null);
            }
            return null;
        };

        await SettingsViewModel.ShowUserSettingsDialog();

        Assert.Equal("USD", engine.GetUserBaseCurrency());
        // All four default rows show USD, the restored currency, not the EUR set before the reset.
        Assert.Equal(["USD", "USD", "USD", "USD"], rowCurrencies);
    }

    [Fact]
    public async Task Cancel_keeps_the_restored_settings_after_the_dialog_has_closed()
    {
        await using var desk = await Desk.StartAsync();
        var ui = desk.Get<IUISettingsService>();
        // Two quick-fill amounts; the other three buttons are unused.
        await ui.UpdateTo(ui.GetUISettingsClone() with { QuickTradeQuantities = [10m, 100m] });
        desk.Dialogs.Answer = async dialog =>
        {
            Settings(dialog).GeneralPage.PrivacyMode = true;
            try
            {
                // Privacy mode is saved as it changes.
                await Desk.Until(() => ui.GetUISettingsClone().PrivacyMode);
            }
            finally
            {
                // Cancel after the live save of privacy mode.
                await dialog.NoCommand.ExecuteAsync(null);
            }
            return null;
        };

        await SettingsViewModel.ShowUserSettingsDialog();
        // Longer than the auto-save's wait for further changes.
        await Task.Delay(1000);

        var restored = ui.GetUISettingsClone();
        // Cancel restored privacy mode to false, even after the delay.
        Assert.False(restored.PrivacyMode);
        // The restored list still has two entries, not one per quick-fill button.
        Assert.Equal([10m, 100m], restored.QuickTradeQuantities!);
    }
}
