/*
 * Drives the key file page from start to finish on a real file in the temp folder. It creates the
 * file through the page, gives it a password through the dialog, closes it, and reopens it after a
 * wrong password and then the right one. Pickers and overlay dialogs are answered in code, so
 * every dialog step depends on the Answer set just before its command runs.
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Engine.Credentials;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.Interfaces.Automations;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.KeyFileManager;

namespace MITEVEX.ViewModels.Tests;

/// <summary>
/// The key file page: a new key file is made where the user saves it, protected with a password,
/// closed, and opened again with that password after a wrong one.
/// </summary>
public class KeyFileTests
{
    /// <summary>
    /// Answers both the open picker and the save picker with one path, so the file the page creates
    /// is the same file it reopens later.
    /// </summary>
    private sealed class FilePicker(string path) : IFileDialog
    {
        public Task<string?> OpenFilePickerAsync(string? title = null, string? fileTypeFilter = null) => Task.FromResult<string?>(path);
        public Task<string?> SaveFilePickerAsync(string? title = null, string? suggestedFileName = null, string? defaultExtension = null) => Task.FromResult<string?>(path);
    }

    [Fact]
    public async Task AKeyFileIsMadeProtectedClosedAndOpenedWithItsPassword()
    {
        await using var desk = await Desk.StartAsync();
        // A new Guid in the name keeps each run from meeting a file left at the same path by an
        // earlier run.
        var path = Path.Combine(Path.GetTempPath(), $"keys-{Guid.NewGuid():N}.keys");
        var keyFiles = desk.Get<KeyFileManager>();
        var keys = new ApiKeyWithExchangeSource(keyFiles, Stub<IApiKeyPreLoadService>.Create(), Stub<IExecutionAlgoManager>.Create(),
            Stub<IAutomationManager>.Create(), Stub<IJsonErrors>.Create());
        using var page = new KeyFileViewModel(keyFiles, keys);
        // Each of these three screens runs one of the commands below, so each is given the picker
        // and the shared dialog service.
        foreach (var screen in new object[] { page, page.KeyFileInfoViewModel, page.KeyFileOpenViewModel })
        {
            ((IServiceTarget)screen).RegisterService(typeof(IFileDialog), new FilePicker(path));
            ((IServiceTarget)screen).RegisterService(typeof(IOverlayDialogService), desk.Dialogs);
        }

        await page.CreateNewKeyFileCommand.ExecuteAsync(null);
        await Desk.Until(() => page.IsKeyFileSelected && page.KeyFileInfoViewModel.IsPasswordProtected == false);
        Assert.True(File.Exists(path));
        Assert.Equal(Path.GetFileName(path), page.KeyFileInfoViewModel.KeyFileName);

        desk.Dialogs.Answer = dialog =>
        {
            var password = Assert.IsType<KeyFileSetRemovePasswordViewModel>(dialog.Content);
            (password.PasswordInput, password.PasswordComparison) = ("correct horse", "correct horse");
            return Task.FromResult<DialogResult?>(DialogResult.OK);
        };
        await page.KeyFileInfoViewModel.ShowPasswordDialogCommand.ExecuteAsync(null);
        await Desk.Until(() => page.KeyFileInfoViewModel.IsPasswordProtected == true);

        await page.CloseKeyFileCommand.ExecuteAsync(null);
        await Desk.Until(() => !page.IsKeyFileSelected);

        // There is one queued answer per prompt. The wrong answer must be refused and the prompt
        // shown again, so an empty queue at the end proves there were exactly two prompts.
        var attempts = new Queue<string>(["wrong", "correct horse"]);
        desk.Dialogs.Answer = dialog =>
        {
            Assert.Equal("Enter Password", dialog.Title);
            ((KeyFileSetRemovePasswordViewModel)dialog.Content).PasswordInput = attempts.Dequeue();
            return Task.FromResult<DialogResult?>(DialogResult.OK);
        };
        await page.KeyFileOpenViewModel.OpenKeyFileFromDialogCommand.ExecuteAsync(null);
        await Desk.Until(() => page.IsKeyFileUnlocked);

        Assert.Empty(attempts);
        // Three dialogs in all: the one that set the password and the two password prompts.
        Assert.Equal(3, desk.Dialogs.Shown.Count);
        Assert.True(keyFiles.Validated);
        File.Delete(path);
    }
}
