using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using TEMImage.Shared;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Logging.Service;
using TEMImage.Shared.Utilities;
using TEMImage.Features.Workspace.Presentation;
using System;
using System.Globalization;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Features.LupusInversion.Settings;
using TEMImage.Features.License.Data.Adapters;
using TEMImage.Features.Updater.Infrastructure;
using Velopack;

namespace TEMImage;

static class Program
{
    public static IHost? AppHost { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        StartHost(args);

        // Run the Avalonia application; the host is disposed on exit.
        using (AppHost)
        {
            // The app ends when the main window closes, after which the host and its singletons
            // are disposed.
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnMainWindowClose);
        }
    }

    /// <summary>
    /// Main's start up to the UI: the update hooks, culture and exception logging, then the host
    /// and the services the App takes its main window from (<see cref="AppHost"/>).
    /// </summary>
    internal static IHost StartHost(string[] args)
    {
        TEMImage.Shared.Logging.StartupTimeline.Mark("entered Main");

        // Velopack built-in hooks: First-run for fresh installs, Restarted only after an actual Velopack restart marker.
        var velopackBuilder = VelopackApp.Build();
        // These hooks are set up before Run, which processes install and restart events and can
        // end the process before normal startup continues.
        velopackBuilder.OnFirstRun(_ => TEMImage.Features.BooleanFiltering.Settings.FilterSettingsUpgradeOverride.MarkFreshInstall());
        velopackBuilder.OnRestarted(_ =>
        {
            TEMImage.Features.Updater.Infrastructure.FailedUpdateDetector.DetectAfterRestart();
        });
        velopackBuilder.Run();

        // Threads that do not set their own culture format and parse numbers and dates in the
        // invariant culture, independent of the machine locale.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.InvariantCulture;

        // Global unhandled exception logging must be registered before any other host/service startup work
        try
        {
            TEMImage.Shared.Utilities.GlobalExceptionLogging.Register();
        }
        catch
        {
            // Startup continues without the global handlers.
        }

        // Optional first-chance exception tracing.
        if (Environment.GetEnvironmentVariable("TEMIMAGE_DEBUG_EXCEPTIONS") == "1")
        {
            TEMImage.Shared.Utilities.GlobalExceptionLogging.RegisterFirstChanceExceptionTracing();
        }

        // Logging is routed only to NLog at Debug or above, replacing the host's default
        // providers.
        AppHost = Host.CreateDefaultBuilder(args)
            .ConfigureLogging(builder =>
            {
                builder.ClearProviders();
                builder.SetMinimumLevel(LogLevel.Debug);
                builder.AddNLog();
            })
            .ConfigureServices((ctx, services) =>
            {
                DependencyRegistration.RegisterThirdPartyDependencies(services);
                DependencyRegistration.RegisterInAppDependencies(services);
            })
            .Build();

        TEMImage.Shared.Logging.StartupTimeline.Mark("services built");

        // Resolve the prefetched machine identifier eagerly, before the UI is wired.
        AppHost.Services.GetRequiredService<PrefetchedMachineIdentifier>();

        // Set before anything can call the service locator; code reaching it earlier would find no
        // provider.
        ServiceLocator.SetProvider(AppHost.Services);

        // Configure NLog
        var nlogService = AppHost.Services.GetRequiredService<NLogConfigurationService>();
        // Configured after the provider exists, since the configuration service itself is resolved
        // from DI.
        nlogService.ConfigureNLog();

        // Start the workspace project-restore coordinator.
        try
        {
            // Resolving the singleton is what starts it; the instance is discarded because DI
            // keeps it alive.
            _ = AppHost.Services.GetRequiredService<WorkspaceProjectRestoreService>();
        }
        catch (Exception ex)
        {
            // Never mask startup; if the coordinator cannot be created, project restore is disabled.
            var factory = AppHost.Services.GetService<ILoggerFactory>();
            // GetService is used so a failure to resolve logging cannot throw inside the error
            // handler.
            factory?.CreateLogger("Startup")
                    .LogError(ex, "Failed to start the workspace project-restore coordinator; project restore is disabled.");
        }

        // Feature registration failures were recorded in StartupDiagnostics before NLog was configured.
        DependencyRegistration.LogFeatureRegistrationFailures(AppHost.Services);

        // Runs after registration failures are logged and before the UI starts, so upgraded
        // defaults are in place when features first read settings.
        FilterSettingsUpgradeOverride.ApplyDefaultsIfNeeded(AppHost.Services);
        LupusInversionSettingsUpgradeOverride.ApplyDefaultsIfNeeded(AppHost.Services);

        // Record the current application version.
        AppHost.Services.GetRequiredService<SettingsVersionHistory>().RecordCurrentVersion();
        return AppHost;
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
