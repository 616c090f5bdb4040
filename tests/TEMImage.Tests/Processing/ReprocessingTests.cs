using Microsoft.Extensions.Logging.Abstractions;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.Reprocessing;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Types;
using TEMImage.Tests.Data;

namespace TEMImage.Tests.Processing;

public class ReprocessingTests
{
    [Fact]
    public async Task Reprocessing_with_changed_settings_refilters_restacks_and_keeps_the_settings_with_the_project()
    {
        using var ws = await ProcessingWorkspace.CreateAsync(highMomentCurrent: 25);
        await ws.ProcessAsImportAsync();
        var settings = ws.Get<IProcessingSettingsProvider>().BuildFromApplicationSettings(distanceThresholdOverride: 20);
        settings.Filtering.highMoment.TxSettings.Tolerance = 20;

        await ws.Get<IReprocessProjectContract>().ReprocessAsync(ws.ProjectId, settings);

        var stations = await ws.StationsAsync();
        // Two 20 m stations a line, and the high moment's 25 A now lies inside its band.
        Assert.Equal(8, stations.Count);
        Assert.All(stations, s => Assert.All(s.Filtered, reason => Assert.True(reason.IsEnabled(), reason.ToString())));
        Assert.All(await ws.RawAsync(), r => Assert.All(r.Filtered, reason => Assert.Equal(FilteringReason.None, reason)));
        var json = await ws.Db.Query<ProjectsTable>().Where(p => p.ProjectId == ws.ProjectId).Select(p => p.ProcessingSettings).FirstOrDefaultAsync();
        var stored = ProcessingSettingsSerializer.Deserialize(json)!;
        Assert.Equal(20, stored.Stacking.MinDistanceThreshold);
        Assert.Equal(20, stored.Filtering.highMoment.TxSettings.Tolerance);
    }

    /// <summary>
    /// A processing built with its own sounding distance leaves the application settings, also
    /// when their stacking entry cannot be read and its defaults stand in, so the next processing
    /// built without one takes the default threshold again.
    /// </summary>
    [Fact]
    public void A_distance_override_stays_with_the_processing_it_was_given_to()
    {
        using var folder = new TempFolder();
        File.WriteAllText(folder.File("settings.json"), """{ "StackingSettings": { "MinDistanceThreshold": "15" } }""");
        var appSettings = new ApplicationSettingService(folder.File("settings.json"), NullLogger<ApplicationSettingService>.Instance, []);
        appSettings.RegisterFeatureSetting<FilterSettings>();
        var provider = new ProcessingSettingsProvider(appSettings);

        Assert.Equal(20, provider.BuildFromApplicationSettings(distanceThresholdOverride: 20).Stacking.MinDistanceThreshold);
        Assert.Equal(10, provider.BuildFromApplicationSettings().Stacking.MinDistanceThreshold);
    }
}
