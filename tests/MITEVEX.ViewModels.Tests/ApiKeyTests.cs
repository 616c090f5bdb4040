/*
 * Drives the API keys dialog end to end against a fresh key file. A signed-in Desk opens a new key
 * file in the temp folder and wraps it in the key source and table view models, with the other
 * collaborators stubbed. The add command is run twice: once answered Cancel, then once answered
 * OK. The test then checks the keys list, the stored user id and, after the file is closed, what
 * was written to disk.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Engine.Credentials;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;
using MITEVEX.WebService.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The API keys dialog: a key entered with Save is listed in the keys table and written to the
/// open key file with the exchange's user id; one entered with Cancel is not.
/// </summary>
public class ApiKeyTests
{
    [Fact]
    public async Task AKeySavedInTheApiKeysDialogIsListedAndKeptInTheKeyFile()
    {
        await using var desk = await Desk.StartAsync();
        await desk.SignIn("keys@example.com");
        // A new GUID in each run's file name, so no earlier file is opened.
        var path = Path.Combine(Path.GetTempPath(), $"keys-{Guid.NewGuid():N}.keys");
        var keyFiles = desk.Get<KeyFileManager>();
        await keyFiles.New(path);
        var keys = new ApiKeyWithExchangeSource(keyFiles, Stub<IApiKeyPreLoadService>.Create(), Stub<IExecutionAlgoManager>.Create(),
            Stub<IAutomationManager>.Create(), Stub<IJsonErrors>.Create());
        using var table = new KeyFileAndApiKeyTableViewModel(keys, new DataGridConfigurationManager());
        // The add command sits on the grid's header, which is given desk.Dialogs as its overlay
        // service so that the dialog it opens reaches the Answer set below.
        var header = (ApiKeyTableHeaderViewModel)table.ApiKeyGridViewModel.DataGrid.HeaderContent!;
        ((IServiceTarget)header).RegisterService(typeof(IOverlayDialogService), desk.Dialogs);

        // Cancel runs before OK, and both keys get the same user id, so the Single() checks below
        // show that only the saved key was kept.
        foreach (var (account, pressed) in new[] { ("Discarded", DialogResult.Cancel), ("Main", DialogResult.OK) })
        {
            desk.Dialogs.Answer = dialog =>
            {
                var key = Assert.IsType<ApiKeyViewModel>(dialog.Content);
                key.ExchangeName = ExchangeName.Binance;
                (key.ApiKeyFields!.AccountName, key.ApiKeyFields.ApiKey, key.ApiKeyFields.ApiSecret) = (account, $"{account}-key", "secret");
                // As Test Connection sets it from the user id the exchange returns.
                key.UserId = 7001;
                return Task.FromResult<DialogResult?>(pressed);
            };
            await header.AddNewApiKeyCommand.ExecuteAsync(null);
        }

        // The saved key can reach the list after the command returns, so the list is polled.
        await Desk.Until(() => keys.AllApiKeys.Items.Any(x => x.Account == "Main"));
        Assert.DoesNotContain(keys.AllApiKeys.Items, x => x.Account == "Discarded");
        Assert.True(table.IsKeyFileOpen);
        Assert.Equal(7001L, keyFiles.GetApiKeyFullDTOs().Single().UserID);

        // The file is closed first and then read back by its path, so the check covers what was
        // written to disk.
        keyFiles.CloseFile();
        var saved = await keyFiles.GetKeyDTOsFrom(path);
        Assert.Equal("Main", Assert.Single(saved).AccountName);
        File.Delete(path);
    }
}
