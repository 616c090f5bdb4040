/*
 * Registers the Startup feature in the dependency injection container. The port adapters are
 * singletons, so one instance of each lives for the container's lifetime. The orchestrator and use
 * cases are transient, so they are created fresh on each resolution and can depend on those
 * singleton ports.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.Startup;

public class StartupFeatureRegistration : IFeatureRegistration
{
  public void RegisterFeature(IServiceCollection services)
  {
    // Each adapter holds only references to the services it was given. Because the settings and
    // update dialog clients take a Func<Window>, resolving them requires that delegate type to be
    // resolvable from the container.
    services.AddSingleton<Domain.Interfaces.IStartupLicenseInfo, Service.StartupLicenseClient>();
    services.AddSingleton<Domain.Interfaces.IStartupFileSelection, Service.StartupFileSelectionClient>();
    services.AddSingleton<Domain.Interfaces.IStartupSettingsDialog, Service.StartupSettingsDialogClient>();
    services.AddSingleton<Domain.Interfaces.IStartupUpdateDialog, Service.StartupUpdateDialogClient>();
    services.AddSingleton<Domain.Interfaces.IStartupPersistence, Service.StartupPersistenceClient>();
    services.AddSingleton<Domain.Interfaces.IStartupWorkspace, Service.StartupWorkspaceClient>();
    services.AddSingleton<Domain.Interfaces.IStartupWorkspacePath, Service.StartupWorkspacePathClient>();
    services.AddSingleton<Domain.Interfaces.IStartupImportDialog, Service.StartupImportDialogClient>();
    services.AddSingleton<Domain.Interfaces.IStartupWelcomeOverlay, Service.StartupWelcomeOverlayClient>();

    // The interface is resolved by asking the container for the concrete StartupWelcomeWindow.
    // That type must be registered, or GetRequiredService throws InvalidOperationException, and
    // the instance's lifetime follows that registration.
    services.AddTransient<Presentation.Views.IStartupWelcomeDialog>(
        sp => sp.GetRequiredService<Presentation.Views.StartupWelcomeWindow>());

    services.AddTransient<Presentation.Adapters.StartupOrchestrator>();

    // Each use case interface maps to one implementation; transient lifetime gives each consumer
    // its own instance.
    services.AddTransient<Domain.UseCases.Interfaces.ICreateDatabaseUseCase, Domain.UseCases.Implementations.CreateDatabaseUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IOpenDatabaseUseCase, Domain.UseCases.Implementations.OpenDatabaseUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IImportProjectUseCase, Domain.UseCases.Implementations.ImportProjectUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IContinueWithoutDatabaseUseCase, Domain.UseCases.Implementations.ContinueWithoutDatabaseUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IOpenSettingsUseCase, Domain.UseCases.Implementations.OpenSettingsUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IOpenLicenseUseCase, Domain.UseCases.Implementations.OpenLicenseUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IEnsureStartupLicenseUseCase, Domain.UseCases.Implementations.EnsureStartupLicenseUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.ICheckForUpdatesUseCase, Domain.UseCases.Implementations.CheckForUpdatesUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IOpenRecentDatabaseUseCase, Domain.UseCases.Implementations.OpenRecentDatabaseUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IGetRecentDatabasesUseCase, Domain.UseCases.Implementations.GetRecentDatabasesUseCase>();
    services.AddTransient<Domain.UseCases.Interfaces.IInitializeStartupUseCase, Domain.UseCases.Implementations.InitializeStartupUseCase>();
  }
}
