/*
 * Drives the settings views in a headless window and checks that what the user does there reaches
 * the settings services. The first two tests start a desk, capture the dialog that
 * ShowUserSettingsDialog opens through the desk's dialog answerer, and show its content in a
 * SettingsView. They then act on the page, run the dialog's Yes command and await the show call
 * before reading the stored settings. The third shows the exposures header on its own and checks
 * that a tick reaches both the filter and the engine settings.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Enums;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Tests;
using MITEVEX.ViewModels.ViewModels.DataGrid;
using MITEVEX.ViewModels.ViewModels.Exposures;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.Views.Views.Exposures;
using MITEVEX.Views.Views.Settings;

namespace MITEVEX.Views.Tests;

public class SettingsViewTests
{
    [AvaloniaFact]
    public async Task A_bot_token_typed_and_Enabled_switched_on_the_Telegram_page_are_saved()
    {
        await using var desk = await Desk.StartAsync();
        var opened = new TaskCompletionSource<GenericDialogViewModel>();
        // The answer hands the dialog to the test and returns a null result, so the test itself
        // closes the dialog through YesCommand.
        desk.Dialogs.Answer = dialog =>
        {
            opened.SetResult(dialog);
            return Task.FromResult<DialogResult?>(null);
        };
        // Left unawaited so the test can act on the open dialog; it is awaited only after
        // YesCommand, before the settings are read.
        var showing = SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.TelegramBot);
        var dialog = await opened.Task;

        var window = new Window { Content = new SettingsView { DataContext = dialog.Content }, Width = 985, Height = 870 };
        window.Show();
        // Running the queued UI jobs lets the window lay out, so the page's controls exist in the
        // visual tree before they are searched.
        Dispatcher.UIThread.RunJobs();
        var page = window.GetVisualDescendants().OfType<SettingsTelegramBotView>().Single();
        // The first TextBox and the first ToggleSwitch on the page are taken as the token box and
        // the Enabled switch, so a reordering of the page's controls changes what this test sets.
        page.GetVisualDescendants().OfType<TextBox>().First().Text = "123:abc";
        page.GetVisualDescendants().OfType<ToggleSwitch>().First().IsChecked = true;
        await dialog.YesCommand.ExecuteAsync(null);
        await showing;

        var engine = desk.Get<IEngineSettingsService>().GetEngineSettingsClone();
        Assert.Equal("123:abc", engine.TelegramSecrets.BotToken);
        Assert.True(engine.TelegramEnabled);
    }

    [AvaloniaFact]
    public async Task An_untouched_Input_Boxes_page_shows_and_saves_the_choice_it_was_opened_with()
    {
        await using var desk = await Desk.StartAsync();
        var ui = desk.Get<IUISettingsService>();
        var saved = ui.GetUISettingsClone();
        saved.QuantityInputView = QuantityInputOption.ExchangeCurrency;
        // Stored through the service before the dialog opens, so the page's starting choice comes
        // from saved settings.
        await ui.UpdateTo(saved);
        var opened = new TaskCompletionSource<GenericDialogViewModel>();
        desk.Dialogs.Answer = dialog =>
        {
            opened.SetResult(dialog);
            return Task.FromResult<DialogResult?>(null);
        };
        var showing = SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.InputBoxes);
        var dialog = await opened.Task;

        var window = new Window { Content = new SettingsView { DataContext = dialog.Content }, Width = 985, Height = 870 };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        var page = window.GetVisualDescendants().OfType<SettingsInputBoxesView>().Single();
        // Exactly one radio button must be checked; Single throws on none or several.
        var shown = page.GetVisualDescendants().OfType<RadioButton>().Single(x => x.IsChecked == true);
        Assert.Equal("Only Default Exchange Currency", shown.Content);
        // Nothing on the page is touched, so saving must keep ExchangeCurrency.
        await dialog.YesCommand.ExecuteAsync(null);
        await showing;

        Assert.Equal(QuantityInputOption.ExchangeCurrency, ui.GetUISettingsClone().QuantityInputView);
    }

    [AvaloniaFact]
    public async Task Hide_Dust_ticked_in_the_exposures_header_is_saved()
    {
        await using var desk = await Desk.StartAsync();
        // As the exposures widget builds its header.
        var header = new ExposuresTableHeaderViewModel(new HideDustObservableObject<SWExposureDTO>(x => x.Effective_Exposure_UC));
        var window = new Window { Content = new ExposuresTableHeaderView { DataContext = header } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        // No save command is run, so the tick alone must reach the engine settings.
        window.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;

        Assert.True(header.HideDustFilter.HideDust);
        Assert.True(desk.Get<IEngineSettingsService>().GetEngineSettingsClone().HideDust);
    }
}
