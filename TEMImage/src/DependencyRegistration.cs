/*
 * Builds the app's service container in two layers: a database-only set that can stand alone, and
 * an in-app set that adds shared services and then the feature registrations. Six core features
 * register first, in a fixed order. After them comes every other concrete IFeatureRegistration in
 * this assembly that has a public parameterless constructor, found by reflection. A registration
 * that throws does not stop startup: its exception is recorded in StartupDiagnostics and the
 * remaining features still register. LogFeatureRegistrationFailures writes those recorded failures
 * to the log later, once a logger factory can be resolved from the built provider.
 */
using Avalonia;
using Dock.Avalonia.Controls;
using FluentThemeAvalonia;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;
using System;
using System.Linq;
using System.Reflection;
using TEMImage.Features.AuxPlot;
using TEMImage.Features.DataStacking;
using TEMImage.Features.ModelPlot;
using TEMImage.Features.Projects;
using TEMImage.Features.Startup.Presentation.ViewModels;
using TEMImage.Features.Startup.Presentation.Views;
using TEMImage.Features.Workspace.Presentation;
using TEMImage.Features.Workspace;
using TEMImage.Shared;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.ApplicationSettings.Settings;
using TEMImage.Shared.Contracts.BarWidth;
using TEMImage.Shared.Contracts.Plotting;
using TEMImage.Shared.Database.Detection;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Database.Service;
using TEMImage.Shared.Database;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Events.Service;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Localization.Interfaces;
using TEMImage.Shared.Localization.Service;
using TEMImage.Shared.Localization.Settings;
using TEMImage.Shared.Logging;
using TEMImage.Shared.Logging.Service;
using TEMImage.Shared.Logging.Settings;
using TEMImage.Shared.Paths;
using TEMImage.Shared.Processing;
using TEMImage.Shared.Providers.BarWidth;
using TEMImage.Shared.Sections;
using TEMImage.Shared.Services.ApplicationVersion;
using TEMImage.Shared.Services.AvaloniaServices;
using TEMImage.Shared.Services.AxisSync;
using TEMImage.Shared.Services.CursorSync;
using TEMImage.Shared.Services.Dialogs;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Services.ProjectSelection;
using TEMImage.Shared.Services.StbFiles;
using TEMImage.Shared.ThemeResources;
using TEMImage.Shared.UI.Abstractions;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Docking;
using TEMImage.Shared.UI.Pages.Main.Application;
using TEMImage.Shared.UI.Pages.Main.Service;
using TEMImage.Shared.UI.Pages.Main;
using TEMImage.Shared.UI.Plot;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.UI.Theme;
using TEMImage.Shared.UI.Views.ProcessingSection;
using TEMImage.Shared.Utilities;
using TEMImage.Features.License.Data.Adapters;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Features.LupusInversion.Settings;
using System.Net.Http;
using TEMImage.Features.Updater.Infrastructure;
using Velopack;

namespace TEMImage;

/// <summary>
/// Registers application services. The database-only sub-registration can be used
/// without the UI registrations.
/// </summary>
public static class DependencyRegistration
{
    /// <summary>
    /// Registers the minimal database services (<see cref="IDatabaseService"/>,
    /// <see cref="IMigratable"/>, <see cref="ILegacyWorkspaceDetector"/>). No UI, logging, or Avalonia.
    /// </summary>
    public static IServiceCollection RegisterThirdPartyDependencies(this IServiceCollection services)
    {
        // IMigratable resolves to the same singleton instance as IDatabaseService.
        services.AddSingleton<IDatabaseService, SQLiteDatabaseService<DatabaseStructure>>();
        // Transient here only means the lookup runs again on each resolve. It never builds a
        // second SQLiteDatabaseService, so migrations touch the same connection state as every
        // other database user.
        services.AddTransient<IMigratable>(sp => sp.GetRequiredService<IDatabaseService>());
        services.AddTransient<ILegacyWorkspaceDetector, SqliteLegacyWorkspaceDetector>();

        // Returning the same collection lets callers chain this with RegisterInAppDependencies, as
        // the host setup does.
        return services;
    }

    /// <summary>
    /// Registers the full in-app dependency graph, including shared services, all features, and views/view models.
    /// </summary>
    public static IServiceCollection RegisterInAppDependencies(this IServiceCollection services)
    {
        // Shared services are added before the features. If a feature adds the same service type
        // again, GetRequiredService returns the later registration, so a feature can override a
        // shared default.
        RegisterSharedDependencies(services);
        RegisterFeatures(services);
        return services;
    }

    /// <summary>
    /// Several concrete singletons here are also exposed through interfaces by lambdas that resolve
    /// the concrete type. Each interface therefore shares one instance with its concrete
    /// registration instead of getting its own copy.
    /// </summary>
    private static void RegisterSharedDependencies(IServiceCollection services)
    {
        services.AddSingleton<NLogConfigurationService>();
        services.RegisterSettings<LoggingSettings>();

        services.RegisterSettings<AppearanceSettings>();

        // Localization & UI services
        services.AddLogging();
        // Registered under its concrete type so the IAppSettings factory below can ask for it
        // directly; ILocalizationService forwards to this same singleton.
        services.AddSingleton<ResxLocalizationService>();
        services.AddSingleton<ILocalizationService>(sp => sp.GetRequiredService<ResxLocalizationService>());
        services.RegisterSettings<LanguageSettings>();
        services.RegisterSettings<ModelUnitSettings>();
        services.RegisterSettings<VersionHistorySettings>();
        services.AddSingleton<SettingsVersionHistory>();
        services.AddHttpClientDefaults();
        // Only clients created by this name get the 5 second timeout; a request through such a
        // client that runs longer is cancelled. Unnamed clients keep the default timeout.
        services.AddHttpClient("DefaultHttpClient", client =>
        {
            client.Timeout = TimeSpan.FromSeconds(5);
        });
        services.AddSingleton<ThemeConfigurationService>();

        services.RegisterSettings<MapPreferencesSettings>();
        services.RegisterSettings<KeyboardShortcutSettings>();
        services.RegisterSettings<PlotSectioningSettings>();
        services.RegisterSettings<LineToolsSettings>();

        services.AddSingleton<ISectionService, SectionService>();

        // The registry and the resetter are the same MainDockLayoutService object, so a reset acts
        // on exactly the layouts that were registered through the other interface.
        services.AddSingleton<MainDockLayoutService>();
        services.AddSingleton<IMainDockLayoutRegistry>(sp => sp.GetRequiredService<MainDockLayoutService>());
        services.AddSingleton<IMainDockLayoutResetter>(sp => sp.GetRequiredService<MainDockLayoutService>());
        services.AddSingleton<DockFactory>();
        // Code that needs a sounding-plot dock host receives the DockFactory singleton itself, not
        // a separate host object.
        services.AddSingleton<ISoundingPlotDockHost>(sp => sp.GetRequiredService<DockFactory>());

        // UI & Services
        services.AddSingleton<IDispatcher, AvaloniaDispatcher>();
        services.AddSingleton<IMessageDialog, AvaloniaMessageDialog>();
        services.AddSingleton<IFilePickerService, AvaloniaFilePickerService>();
        // The factory runs on first resolve, not here, so this must only be resolved after
        // Avalonia has set Application.Current.
        services.AddSingleton(provider => Avalonia.Application.Current!);
        services.AddSingleton<IResourceResolver, ResourceResolver>();
        services.AddSingleton<IOxyResourceResolver, OxyResourceResolver>();
        services.AddSingleton<IPlotStyler, PlotStyler>();
        services.AddSingleton<IColorScaleViewModel, ColorScaleViewModel>();
        // Each call of the returned delegate looks again instead of caching a window. It prefers
        // the classic desktop lifetime's current MainWindow. It falls back to the container's
        // MainWindow singleton when there is no such lifetime or no main window has been assigned
        // yet, for example early in startup.
        services.AddSingleton<Func<Avalonia.Controls.Window>>(sp => () =>
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime lifetime &&
                lifetime.MainWindow != null)
            {
                return lifetime.MainWindow;
            }
            return sp.GetRequiredService<MainWindow>();
        });

        // Settings
        services.AddSingleton<IAppSettings>(provider => new ApplicationSettingService(
                ApplicationPaths.ApplicationSettingsPath,
                provider.GetRequiredService<ILogger<ApplicationSettingService>>(),
                provider.GetServices<IRegisterdFeatureSettings>(),
                provider.GetRequiredService<ResxLocalizationService>(),
                provider.GetRequiredService<IMessageDialog>(),
                provider.GetRequiredService<IWorkspacePathPort>(),
                null,
                provider.GetRequiredService<ILoggerFactory>(),
                null));
        // Resolving IJsonSetting casts the IAppSettings singleton, so both names share one
        // settings instance. The cast throws InvalidCastException at resolve time if that instance
        // does not implement IJsonSetting.
        services.AddSingleton<IJsonSetting>(provider => (IJsonSetting)provider.GetRequiredService<IAppSettings>());
        services.AddSingleton<IApplicationVersionProvider, ApplicationVersionProvider>();

        // Services (former UI services may depend on IDispatcher)
        services.AddSingleton<IWorkspacePathPort, WorkspacePathPortAdapter>();
        // The IAppSettings factory above needs IWorkspacePathPort, which is only added just before
        // this line. That works because the container looks each type up when a service is first
        // built, so the order of Add calls in this method does not constrain dependencies.
        services.AddSingleton<IStbFileService, STBFileService>();
        services.AddSingleton<IEventSystem, EventSystemService>();
        services.AddSingleton<ITargetCurrentPrompt, AvaloniaTargetCurrentPrompt>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IBarWidthContract, BarWidthProvider>();
        services.AddSingleton<IProjectSelectionService, ProjectSelectionService>();

        // Processing Settings
        services.AddTransient<IProcessingSettingsProvider, ProcessingSettingsProvider>();

        // Axis Sync Group Factory for creating per-tab isolated axis synchronization
        services.AddSingleton<IAxisSyncGroupFactory, AxisSyncGroupFactory>();
        // Injecting IAxisSyncGroup directly gives every consumer one shared group, created once by
        // the factory on first resolve. A separate group takes an explicit CreateGroup call on the
        // factory.
        services.AddSingleton<IAxisSyncGroup>(sp => sp.GetRequiredService<IAxisSyncGroupFactory>().CreateGroup());

        // Cursor Sync Group Factory for creating per-tab isolated cursor synchronization
        services.AddSingleton<ICursorSyncGroupFactory, CursorSyncGroupFactory>();
        // Same pattern as the axis group: one shared cursor group for direct injection, and the
        // factory for any other group.
        services.AddSingleton<ICursorSyncGroup>(sp => sp.GetRequiredService<ICursorSyncGroupFactory>().CreateGroup());

        // Core UI
        services.AddSingleton<MainWindow>();
        // One view model for the single MainWindow instance, shared by anything else that injects
        // it.
        services.AddSingleton<MainWindowViewModel>();

        // Startup Welcome Page
        services.AddTransient<StartupWelcomeViewModel>();
        // Transient: each resolve builds a fresh welcome window and view model; the container
        // hands out no shared instance.
        services.AddTransient<StartupWelcomeWindow>();

        services.AddSingleton<ProcessingSectionViewModel>();
        services.AddSingleton<ProcessingSectionFactory>();
        // These processing and plotting helpers are single app-wide instances.
        services.AddSingleton<PlottingWindowManager>();
    }

    /// <summary>
    /// Each of the six core registrations runs inside RegisterFeatureSafe, in this order: Projects,
    /// ModelPlot, FileImport, DataStacking, Workspace, AuxPlot. A throw is recorded and the next
    /// one still runs. The reflection pass afterwards excludes exactly these six types, so none of
    /// them registers twice.
    /// </summary>
    private static void RegisterFeatures(IServiceCollection services)
    {
        // Explicitly register core features first (Projects, etc.)
        RegisterFeatureSafe(typeof(ProjectsFeatureRegistration), () =>
        {
            var core = new ProjectsFeatureRegistration();
            core.RegisterFeature(services);
        });

        RegisterFeatureSafe(typeof(ModelPlotFeatureRegistration), () =>
        {
            var modelPlot = new ModelPlotFeatureRegistration();
            modelPlot.RegisterFeature(services);
        });

        RegisterFeatureSafe(typeof(TEMImage.Features.FileImport.FileImportFeatureRegistration), () =>
        {
            var fileImport = new TEMImage.Features.FileImport.FileImportFeatureRegistration();
            fileImport.RegisterFeature(services);
        });

        RegisterFeatureSafe(typeof(DataStackingFeatureRegistration), () =>
        {
            var dataStacking = new DataStackingFeatureRegistration();
            dataStacking.RegisterFeature(services);
        });

        RegisterFeatureSafe(typeof(TEMImage.Features.Workspace.WorkspaceFeatureRegistration), () =>
        {
            var workspace = new TEMImage.Features.Workspace.WorkspaceFeatureRegistration();
            workspace.RegisterFeature(services);
        });

        RegisterFeatureSafe(typeof(AuxPlotFeatureRegistration), () =>
        {
            var auxPlot = new AuxPlotFeatureRegistration();
            auxPlot.RegisterFeature(services);
        });

        // Register other features via reflection
        var featureTypes = typeof(DependencyRegistration).Assembly.GetTypes()
            .Where(t => typeof(IFeatureRegistration).IsAssignableFrom(t)
                        && !t.IsAbstract
                        && t.GetConstructor(Type.EmptyTypes) != null
                        && t != typeof(ProjectsFeatureRegistration)
                        && t != typeof(ModelPlotFeatureRegistration)
                        && t != typeof(TEMImage.Features.FileImport.FileImportFeatureRegistration)
                        && t != typeof(TEMImage.Features.Workspace.WorkspaceFeatureRegistration)
                        && t != typeof(TEMImage.Features.DataStacking.DataStackingFeatureRegistration)
                        && t != typeof(AuxPlotFeatureRegistration))
            .ToList();

        // The list holds the concrete types, abstract classes and interfaces excluded, that
        // implement IFeatureRegistration and have a public parameterless constructor. Classes in
        // other assemblies or with only parameterized constructors are never picked up.
        // Assembly.GetTypes gives no guaranteed order, so nothing here fixes the order among these
        // features.
        foreach (var featureType in featureTypes)
        {
            try
            {
                // A constructor that throws surfaces from Activator.CreateInstance as a
                // TargetInvocationException and is caught below, the same as a throwing
                // RegisterFeature.
                var registration = (IFeatureRegistration)Activator.CreateInstance(featureType)!;
                registration.RegisterFeature(services);
            }
            catch (Exception ex)
            {
                // Never silently swallow: a thrown registration leaves the feature's DI absent,
                // which would otherwise surface far away as an opaque "service not registered".
                StartupDiagnostics.ReportFeatureRegistrationFailure(featureType, ex);
            }
        }
    }

    /// <summary>
    /// Runs one registration and records any exception against featureType, the same handling the
    /// reflection loop uses. Services the feature added before throwing stay in the collection, so
    /// a failed feature can leave a partial registration behind.
    /// </summary>
    private static void RegisterFeatureSafe(Type featureType, Action register)
    {
        try
        {
            register();
        }
        catch (Exception ex)
        {
            StartupDiagnostics.ReportFeatureRegistrationFailure(featureType, ex);
        }
    }

    /// <summary>
    /// Logs every feature whose <see cref="IFeatureRegistration.RegisterFeature"/> threw at startup,
    /// as recorded by <see cref="StartupDiagnostics"/>. Call this after NLog has been configured.
    /// </summary>
    public static void LogFeatureRegistrationFailures(IServiceProvider services)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        // All entries go to the "TEMImage.Startup" category, using a logger built from the
        // provider's own factory so they reach whatever providers the host configured.
        var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("TEMImage.Startup");
        foreach (var (featureType, exception) in StartupDiagnostics.DrainFeatureRegistrationFailures())
        {
            // Each recorded pair becomes one error entry with the exception attached. FullName
            // supplies the namespace-qualified type name as the structured FeatureType value.
            logger.LogError(exception, "Feature registration failed for {FeatureType}", featureType.FullName);
        }
    }
}
