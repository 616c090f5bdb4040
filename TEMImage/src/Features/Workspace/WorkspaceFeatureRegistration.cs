using System.Diagnostics.CodeAnalysis;
using System.IO;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.Workspace.Domain.Entities;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Features.Workspace.Domain.UseCases.Implementations;
using TEMImage.Features.Workspace.Presentation;
using TEMImage.Features.Workspace.Presentation.ViewModels;
using TEMImage.Features.Workspace.Presentation.Views;
using TEMImage.Features.Workspace.Service;
using TEMImage.Features.Workspace.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Database.Interfaces;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.Workspace;

/// <summary>
/// Registers the workspace feature's settings, data adapters, dialogs, use cases and singleton
/// state with the service collection.
/// </summary>
public class WorkspaceFeatureRegistration : Shared.Interfaces.IFeatureRegistration
{
public void RegisterFeature(IServiceCollection services)
{
    // Settings are registered first so that services reading WorkspaceSettings can resolve them.
    RegisterSettings(services);

    // Embedded adapter/data layer
    services.AddTransient<Domain.Interfaces.IWorkspaceRepository, TEMImage.Features.Workspace.Data.WorkspaceRepository>();
    // The data layer's path rewrite is exposed by name; the concrete repository stays internal.
    services.AddSingleton<IWorkspacePathUpdater, WorkspacePathUpdater>();
    // Legacy reading, migration persistence and the migration port are transient, so each
    // resolution gets its own instance.
    services.AddTransient<Domain.Interfaces.ILegacyDatabaseReader, TEMImage.Features.Workspace.Data.Legacy.LegacyDatabaseReader>();
    // The embedded migration's persistence; the MigrationAdapter wraps it behind the port.
    services.AddTransient<Domain.Interfaces.ILegacyMigrationRepository, TEMImage.Features.Workspace.Data.Legacy.LegacyMigrationRepository>();
    // Adapter that owns the legacy migration end to end (Workspace's IMigrationPort).
    services.AddTransient<Domain.Interfaces.IMigrationPort, TEMImage.Features.Workspace.Data.Adapter.MigrationAdapter>();

    // Workspace-service wrappers around the small Avalonia-interactive operations
    services.AddSingleton<IWorkspaceFileSelection, WorkspaceFileSelectionClient>();
    // These wrappers are singletons, so one instance serves the whole application lifetime.
    services.AddSingleton<IWorkspaceImportDialog, WorkspaceImportDialogClient>();
    services.AddSingleton<IWorkspacePrompts, WorkspacePromptClient>();
    // The import processor and licence gate are transient and get fresh contract instances on each
    // resolution.
    services.AddTransient<ILegacyImportProcessor, LegacyImportProcessorClient>();
    services.AddTransient<IInstrumentLicenseGate, InstrumentLicenseGateClient>();

    // Framework-bearing client that drives the migration progress dialog
    services.AddTransient<ILegacyMigrationRunner, LegacyMigrationRunnerClient>();
    services.AddTransient<LegacyMigrationProgressViewModel>();
    // The false argument is passed through to RegisterDialog for the progress window.
    services.RegisterDialog<LegacyMigrationProgressWindow, LegacyMigrationDialogInfo>(false);

    // Use cases
    services.AddTransient<Domain.Interfaces.IOpenWorkspaceUseCase, OpenWorkspaceUseCase>();
    services.AddTransient<Domain.Interfaces.IMigrateWorkspaceUseCase, MigrateWorkspaceUseCase>();
    services.AddTransient<Domain.Interfaces.IImportLegacyDatabaseUseCase, ImportLegacyDatabaseUseCase>();
    // The workspace actions use case is a singleton, unlike the other use cases, which are
    // transient.
    services.AddSingleton<Domain.Interfaces.IWorkspaceActions, WorkspaceActionsUseCase>();

    // Recently-used workspace store; a single instance backs the history, the
    // viewport store and the last-viewed-line store.
    services.AddSingleton<RecentWorkspacesManager>();
    // These factories hand back the registered RecentWorkspacesManager, so the history, viewport
    // and last-line stores share one state instead of three separate copies.
    services.AddSingleton<Domain.Interfaces.IWorkspaceHistory>(sp => sp.GetRequiredService<RecentWorkspacesManager>());
    services.AddSingleton<Shared.Contracts.Workspace.IDatabaseViewportStore>(sp => sp.GetRequiredService<RecentWorkspacesManager>());
    // Same instance saves the user's last selected line per (database, project).
    services.AddSingleton<Shared.Contracts.Workspace.ILastViewedLineStore>(sp => sp.GetRequiredService<RecentWorkspacesManager>());

    // Drive the active-project slot on the Projects owner.
    services.AddSingleton<IActiveProjectGateway, ActiveProjectGatewayClient>();

    services.AddSingleton<IWorkspacePathChanges, WorkspacePathChangesClient>();

    services.AddSingleton<IRestorableProjects, RestorableProjectsClient>();

    // Singleton state and services for the current workspace
    services.AddSingleton<WorkspaceViewModel>();
    services.AddSingleton<CurrentWorkspaceService>();
    // The path contract resolves to the same CurrentWorkspaceService singleton, so readers of the
    // contract see every Set and Clear.
    services.AddSingleton<Shared.Contracts.Workspace.IWorkspacePathProviderContract>(sp => sp.GetRequiredService<CurrentWorkspaceService>());
    services.AddSingleton<Shared.Contracts.Workspace.IWorkspaceActionsContract, WorkspaceActionsProvider>();
    services.AddSingleton<WorkspaceProjectRestoreService>();

    // Path port backed by the Workspace service.
    services.AddSingleton<Domain.Interfaces.IWorkspacePathPort>(sp =>
        new TEMImage.Features.Projects.Service.WorkspacePathPortAdapter(sp.GetRequiredService<Shared.Contracts.Workspace.IWorkspacePathProviderContract>()));
}

private static void RegisterSettings(IServiceCollection services)
{
    services.RegisterSettings<WorkspaceSettings>();
}
}
