/*
 * Exercises the key file manager against files in a temporary folder: creating a file, protecting
 * it with a password, adding an API key, closing it, and reopening it with right and wrong
 * passwords, as well as changing the password. xUnit builds a new instance of the class for each
 * test, so each test gets its own folder, and Dispose deletes that folder with everything in it.
 */
using MITEVEX.Engine.Credentials;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.Interfaces;
using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.Tests;

public class KeyFileTests : IDisposable
{
    /// <summary>
    /// A GUID folder name keeps runs and tests from sharing files.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "key-file-tests", Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task KeyFileWithPasswordKeepsAnApiKey()
    {
        await using var engine = await EngineContext.StartAsync();
        var keyFileManager = engine.Get<KeyFileManager>();
        var path = Path.Combine(_folder, "keys.swks");
        await keyFileManager.New(path);
        await keyFileManager.SetPassword("correct horse");
        var added = await keyFileManager.AddKey(new ApiKeyFullDTO
        {
            ExchangeName = ExchangeName.Bybit,
            Site = ExchangeSite.Testnet,
            AccountName = "Main",
            Id = "public-id",
            Secret = "very-secret-value"
        });
        // Closing first makes the later TryOpenKeyFile calls read what was written to disk.
        keyFileManager.CloseFile();

        // The secret must not appear anywhere in the file's text.
        Assert.DoesNotContain("very-secret-value", await File.ReadAllTextAsync(path));
        Assert.True(keyFileManager.DoesFileHavePassword(path));
        Assert.False(await keyFileManager.TryOpenKeyFile(path, "wrong"));
        Assert.True(await keyFileManager.TryOpenKeyFile(path, "correct horse"));

        var key = Assert.Single(keyFileManager.GetKeys());
        Assert.Equal(added.UniqueId, key.UniqueId);
        Assert.Equal("very-secret-value", key.Secret);
        // Opening the file is also expected to put its full path first in the engine settings'
        // recent key file list.
        Assert.Equal(Path.GetFullPath(path), engine.Get<IEngineSettingsService>().GetEngineSettingsClone().RecentApiKeyFilePaths[0]);
    }

    [Fact]
    public async Task WrongPasswordCannotChangeIt()
    {
        await using var engine = await EngineContext.StartAsync();
        var keyFileManager = engine.Get<KeyFileManager>();
        var path = Path.Combine(_folder, "keys.swks");
        await keyFileManager.New(path);
        await keyFileManager.SetPassword("first");

        // RemovePassword with a password that does not match must throw
        // UnauthorizedAccessException; the password is then changed from "first", which shows the
        // failed removal left the old password in place.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => keyFileManager.RemovePassword("second"));
        await keyFileManager.UpdatePassword("first", "second");
        keyFileManager.CloseFile();

        // After the change only the new password opens the file.
        Assert.False(await keyFileManager.TryOpenKeyFile(path, "first"));
        Assert.True(await keyFileManager.TryOpenKeyFile(path, "second"));
    }

    public void Dispose()
    {
        if (Directory.Exists(_folder))
        {
            Directory.Delete(_folder, recursive: true);
        }
    }
}
