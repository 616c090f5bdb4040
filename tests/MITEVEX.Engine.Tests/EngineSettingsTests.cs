/*
 * Saves engine settings through one EngineSettingsService and reads them through a second one
 * built over a new file path service, so the values must come back from the settings file and not
 * from the first instance's memory.
 */
using MITEVEX.Engine.Logging;
using MITEVEX.Engine.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Tests;

public class EngineSettingsTests
{
    [Fact]
    public void SettingsAreSavedAndReadBack()
    {
        var logger = new Logger();
        var bufferManager = new BufferManager(logger);
        var saved = new EngineSettingsService(new FilePathService(), logger, bufferManager);
        var settings = saved.GetEngineSettingsClone();
        settings.UserBaseCurrency = "ZAR";
        settings.DustLimit = 2.5m;
        settings.WebServiceBaseAddress = "http://127.0.0.1:5999";
        settings.TelegramSecrets = new TelegramBotSecrets { BotToken = "bot-token", KnownChatIds = [42] };

        // The test expects UpdateTo to report success before anything is read back.
        Assert.True(saved.UpdateTo(settings));

        var read = new EngineSettingsService(new FilePathService(), logger, bufferManager).GetEngineSettingsClone();
        Assert.Equal("ZAR", read.UserBaseCurrency);
        Assert.Equal(2.5m, read.DustLimit);
        Assert.Equal("http://127.0.0.1:5999", read.WebServiceBaseAddress);
        // The bot secrets are stored encrypted and come back decrypted.
        Assert.Equal("bot-token", read.TelegramSecrets.BotToken);
        Assert.Equal([42L], read.TelegramSecrets.KnownChatIds);
        // The raw settings file is read directly to show the plain bot token does not appear in
        // it.
        Assert.DoesNotContain("bot-token", File.ReadAllText(FilePathService.GetEngineSettingsFilePath()));
    }
}
