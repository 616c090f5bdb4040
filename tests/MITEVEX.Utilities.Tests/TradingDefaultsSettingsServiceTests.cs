/*
 * Saves trading defaults through one settings service, then loads them with a second service over
 * the same file paths. The test checks that a changed value comes back and that the close-position
 * configurations come back as their concrete algo types.
 */
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Utilities.Tests;

public class TradingDefaultsSettingsServiceTests
{
    [Fact]
    public async Task Saved_close_position_configurations_load_back_as_their_algo_kind()
    {
        var filePaths = new FilePathService.FilePathService();
        // Both files sit at fixed paths, so deleting them first makes the first service start from
        // its own defaults.
        File.Delete(FilePathService.FilePathService.GetTradingDefaultsSettingsFilePath());
        File.Delete(FilePathService.FilePathService.GetUISettingsFilePath());
        var bufferManager = new BufferManager(new RecordingLogger());

        var first = new TradingDefaultsSettingsService(filePaths, bufferManager, new RecordingLogger());
        var settings = first.GetTradingDefaultsClone() with { LimitChaseMaxClipSize = 0.25m };
        // UpdateTo must report success before the file can be read back.
        Assert.True(await first.UpdateTo(settings));

        // A new service has only the saved file to load from, so what it returns proves the round
        // trip.
        var loaded = new TradingDefaultsSettingsService(filePaths, bufferManager, new RecordingLogger()).GetTradingDefaultsClone();

        Assert.Equal(0.25m, loaded.LimitChaseMaxClipSize);
        var twap = Assert.Single(loaded.ClosePositionsAlgoParams.Values.OfType<ClosePositionWithTWAPConfiguration>());
        // Exactly one TWAP and one adaptive-chase entry must survive, with their own values
        // intact.
        Assert.Equal(300, twap.TotalTimeSpanInSeconds);
        var chase = Assert.Single(loaded.ClosePositionsAlgoParams.Values.OfType<ClosePositionWithAdaptiveChaseConfiguration>());
        Assert.Equal(settings.ClosePositionsAlgoParams[chase.Guid].DisplayName, chase.DisplayName);
        // The manager is disposed only if every assertion passes.
        bufferManager.Dispose();
    }
}
