/*
 * Checks the application settings and logging through their real services. Preferences applied in
 * the settings window are saved to preferences.json and read back, and Save follows a numeric
 * field's validation. Switching the crash log off while running stops its file output, and batched
 * database log entries keep their rendered messages. An enum sub-setting saved on its own survives
 * reopening, and a whole object set on a Setting raises its change events. Each test that writes
 * files works in its own temporary folder and deletes it at the end.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using NLog.Targets.Wrappers;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Presentation.ViewModels;
using TEMImage.Shared.ApplicationSettings.Presentation.Views;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.ApplicationSettings.Settings;
using TEMImage.Shared.Database.LINQ;
using TEMImage.Shared.Database.Tables;
using TEMImage.Shared.Localization.Settings;
using TEMImage.Shared.Logging.Service;
using TEMImage.Shared.Logging.Settings;
using TEMImage.Shared.Logging.Targets;
using TEMImage.Shared.UI.Settings;
using TEMImage.Tests.Data;

namespace TEMImage.Tests.Geo;

public class PreferencesTests
{
    [AvaloniaFact]
    public async Task A_preference_applied_in_the_settings_window_is_saved_and_read_back()
    {
        // A new temporary folder keeps this test's preferences file apart from any other.
        var folder = Directory.CreateTempSubdirectory("temimage-prefs-").FullName;
        var path = Path.Combine(folder, "preferences.json");
        try
        {
            // Registers the map and language preferences and builds the settings service over
            // them. Each registered feature setting reaches it through GetServices.
            var services = new ServiceCollection();
            services.AddLogging();
            services.RegisterSettings<MapPreferencesSettings>();
            services.RegisterSettings<LanguageSettings>();
            services.AddSingleton<IAppSettings>(sp => new ApplicationSettingService(path,
                NullLogger<ApplicationSettingService>.Instance, sp.GetServices<IRegisterdFeatureSettings>()));
            using var provider = services.BuildServiceProvider();
            var preferences = provider.GetRequiredService<ISettingReader<MapPreferencesSettings>>();
            // Before anything is applied, the ruler unit is Meters.
            Assert.Equal(RulerDistanceUnit.Meters, preferences.Value.RulerDistanceUnit);

            var owner = new Window();
            owner.Show();
            // Not awaited yet: the task ends only when the dialog closes, while the dialog is
            // already among the owner's windows when the call returns.
            var shown = provider.GetRequiredService<IAppSettings>().ShowSettingsDialogAsync(owner);
            var dialog = Assert.Single(owner.OwnedWindows.OfType<SettingsWindow>());
            var window = (SettingsWindowViewModel)dialog.DataContext!;
            // Finds the single window member whose detached setting holds the map preferences and
            // gives it Feet. Apply has to be enabled for that change.
            var map = window.Categories.SelectMany(c => c.Members)
                .Single(m => m.Detached.GetSettingType() == typeof(MapPreferencesSettings));
            map.Detached.Value = new MapPreferencesSettings { RulerDistanceUnit = RulerDistanceUnit.Feet };
            Assert.True(window.ApplyCommand.CanExecute(null));
            // Applying stores the change. Closing the dialog then completes the task started
            // above.
            await window.ApplyCommand.ExecuteAsync(null);
            dialog.Close();
            await shown;

            // The live reader shows Feet, and a second service over the same file reads Feet too,
            // so the value reached the file.
            Assert.Equal(RulerDistanceUnit.Feet, preferences.Value.RulerDistanceUnit);
            var reopened = new ApplicationSettingService(path, NullLogger<ApplicationSettingService>.Instance,
                [new RegisteredFeatureSetting<MapPreferencesSettings>(NullLogger<RegisteredFeatureSetting<MapPreferencesSettings>>.Instance)]);
            Assert.Equal(RulerDistanceUnit.Feet, reopened.GetFeatureSetting<MapPreferencesSettings>().Value.RulerDistanceUnit);
        }
        finally
        {
            // Removes the folder and the preferences file whether or not the asserts passed.
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// A preference emptied in the settings window disables Save while it shows its error, and
    /// filling it in again enables Save.
    /// </summary>
    [AvaloniaFact]
    public async Task Save_in_the_settings_window_follows_a_preference_emptied_and_filled_in_again()
    {
        var folder = Directory.CreateTempSubdirectory("temimage-prefs-").FullName;
        try
        {
            var services = new ServiceCollection();
            services.AddLogging();
            // Only the stacking and language settings are registered, so one category holds
            // StackingSettings.
            services.RegisterSettings<StackingSettings>();
            services.RegisterSettings<LanguageSettings>();
            services.AddSingleton<IAppSettings>(sp => new ApplicationSettingService(Path.Combine(folder, "preferences.json"),
                NullLogger<ApplicationSettingService>.Instance, sp.GetServices<IRegisterdFeatureSettings>()));
            using var provider = services.BuildServiceProvider();

            var owner = new Window();
            owner.Show();
            var shown = provider.GetRequiredService<IAppSettings>().ShowSettingsDialogAsync(owner);
            var dialog = Assert.Single(owner.OwnedWindows.OfType<SettingsWindow>());
            var window = (SettingsWindowViewModel)dialog.DataContext!;
            var stacking = window.Categories.Single(c => c.Members.Any(m => m.Detached.GetSettingType() == typeof(StackingSettings)));
            // The numeric fields of the stacking group. The test picks them by value type, so it
            // needs exactly one non-nullable double field and exactly one int field.
            var numbers = ((GroupedSettingsViewModel)stacking.SettingsViewModel!).Settings.OfType<SingleNumericSettingViewModel>().ToList();
            // The Save button is the one in the dialog's visual tree bound to ApplyCommand. Its
            // IsEffectivelyEnabled shows whether the user can press it.
            var save = dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Command == window.ApplyCommand);

            numbers.Single(n => n.Value is double && !n.IsNullable).Value = 20.0;
            Assert.True(save.IsEffectivelyEnabled);
            var rawPerStation = numbers.Single(n => n.Value is int);
            // Emptying the int field gives it a validation error and disables Save. Setting it to
            // 3 clears the error and enables Save again.
            rawPerStation.Value = null;
            Assert.True(rawPerStation.HasValidationErrors);
            Assert.False(save.IsEffectivelyEnabled);
            rawPerStation.Value = 3;
            Assert.True(save.IsEffectivelyEnabled);
            dialog.Close();
            await shown;
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// The crash log switched off in the settings while the program runs takes no more entries.
    /// </summary>
    [AvaloniaFact]
    public void Switching_the_crash_log_off_stops_crash_logging()
    {
        var folder = Directory.CreateTempSubdirectory("temimage-log-").FullName;
        try
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.RegisterSettings<LoggingSettings>();
            services.AddSingleton<IAppSettings>(sp => new ApplicationSettingService(Path.Combine(folder, "preferences.json"),
                NullLogger<ApplicationSettingService>.Instance, sp.GetServices<IRegisterdFeatureSettings>()));
            using var provider = services.BuildServiceProvider();
            // The live logging setting, which the NLog configuration follows after ConfigureNLog.
            var logging = provider.GetRequiredService<ISetting<LoggingSettings>>();
            // Builds settings with the file and database logs off, so only the crash log writes,
            // into this test's folder. Each call returns a new object.
            LoggingSettings Settings(bool crashLog) => new()
            {
                FileLog = { Enable = false }, DatabaseLog = { Enable = false },
                CrashLog = { Enable = crashLog, LogDirectory = folder }
            };
            logging.Value = Settings(crashLog: true);
            new NLogConfigurationService(provider.GetRequiredService<IAppSettings>(), logging, null!,
                NullLogger<NLogConfigurationService>.Instance).ConfigureNLog();

            // Both Fatal calls go through the configuration built above. The second comes after
            // the crash log is switched off in the setting, with no new ConfigureNLog call.
            var logger = NLog.LogManager.GetLogger("Test");
            logger.Fatal("before");
            logging.Value = Settings(crashLog: false);
            logger.Fatal("after");
            // Flush writes out anything pending before the crash file is read.
            NLog.LogManager.Flush();

            var crashLog = File.ReadAllText(Path.Combine(folder, "TEMImage.crash"));
            Assert.Contains("before", crashLog);
            Assert.DoesNotContain("after", crashLog);
        }
        finally
        {
            // Clears the global NLog configuration so this test's crash log target does not carry
            // over into later tests.
            NLog.LogManager.Configuration = null;
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// Log entries written to the workspace database in a batch keep the values of their message,
    /// as single entries do.
    /// </summary>
    [Fact]
    public async Task Batched_database_log_entries_keep_the_values_of_their_message()
    {
        using var folder = new TempFolder();
        var db = await TestDatabase.CreateWorkspaceAsync(folder.File("survey.tiw"));
        // The database target writes to a LogTable connection of the test workspace.
        var target = new DatabaseTarget("dbLog", db.CreateNewTableConnection<LogTable>());
        // A separate LogFactory keeps this configuration off the global LogManager.
        var factory = new NLog.LogFactory();
        var config = new NLog.Config.LoggingConfiguration(factory);
        // The buffering wrapper holds entries and hands them to the database target as a batch
        // when flushed.
        config.AddRuleForAllLevels(new BufferingTargetWrapper("buffer", target));
        factory.Configuration = config;

        // With 3 for {Count}, the template has to be stored as the message "Imported 3 files".
        factory.GetLogger("Test").Info("Imported {Count} files", 3);
        factory.Flush();
        // Flush and then Shutdown leave no buffered entry behind before the table is read.
        factory.Shutdown();

        Assert.Equal("Imported 3 files", Assert.Single(await db.Query<LogTable>().ToListAsync()).Message);
    }

    [Fact]
    public void An_enum_preference_set_on_its_own_is_saved_to_the_preferences_file()
    {
        var folder = Directory.CreateTempSubdirectory("temimage-prefs-").FullName;
        var path = Path.Combine(folder, "preferences.json");
        try
        {
            var features = new[] { new RegisteredFeatureSetting<MapPreferencesSettings>(NullLogger<RegisteredFeatureSetting<MapPreferencesSettings>>.Instance) };
            var settings = new ApplicationSettingService(path, NullLogger<ApplicationSettingService>.Instance, features);
            // Only the RulerDistanceUnit sub-setting is set, by name and enum type, not the whole
            // object.
            settings.RegisterFeatureSetting<MapPreferencesSettings>()
                .GetSubSetting(nameof(MapPreferencesSettings.RulerDistanceUnit), typeof(RulerDistanceUnit)).Value = RulerDistanceUnit.Feet;

            // A new service over the same path reads the file again, so Feet here shows that the
            // sub-setting was saved.
            var reopened = new ApplicationSettingService(path, NullLogger<ApplicationSettingService>.Instance, features);
            Assert.Equal(RulerDistanceUnit.Feet, reopened.RegisterFeatureSetting<MapPreferencesSettings>().Value.RulerDistanceUnit);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    /// <summary>
    /// A preference object set whole on a setting over the preferences JSON is merged into its node
    /// and tells the setting's listeners.
    /// </summary>
    [Fact]
    public void A_preference_object_set_whole_tells_its_listeners()
    {
        // The preferences JSON holds a Map node serialized from default map preferences, and the
        // Setting works on that node.
        var preferences = new JsonObject { ["Map"] = JsonSerializer.SerializeToNode(new MapPreferencesSettings()) };
        var map = new Setting<MapPreferencesSettings>(null!, preferences["Map"]!, "Map");
        var changes = new List<string?>();
        map.PropertyChanged += (_, e) => changes.Add(e.PropertyName);
        map.ParentChanged += (_, e) => changes.Add("parent " + e.PropertyName);

        // Setting Value whole merges the new object into the Map node.
        map.Value = new MapPreferencesSettings { RulerDistanceUnit = RulerDistanceUnit.Feet };

        Assert.Equal(RulerDistanceUnit.Feet, map.Value!.RulerDistanceUnit);
        // Listeners hear the Value change first, then the parent change for Value.
        Assert.Equal(["Value", "parent Value"], changes);
    }
}
