/*
 * Adds the Projects feature's services to the dependency injection container: repositories, use
 * cases, dialog ports and adapters, map and inversion services, the explorer view model and its
 * view. RegisterFeature only records registrations. Instances are built when something first
 * resolves them, so the order of these calls does not set the order of construction. Several
 * factory registrations forward to one shared singleton, so the explorer view model, the welcome
 * overlay provider and the active project service each back more than one interface. A factory
 * that resolves another service, such as the workspace path adapter, throws at resolve time if
 * that service was never registered anywhere.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.Projects.Data.Repositories;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Implementations;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Presentation.Dialogs;
using TEMImage.Features.Projects.Presentation.ViewModels;
using TEMImage.Features.Projects.Presentation.Views;
using TEMImage.Features.Projects.Service;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Contracts.Projects;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.Projects
{
    /// <summary>
    /// Exposes the feature's registrations through IFeatureRegistration, so they are added by
    /// calling RegisterFeature with the shared IServiceCollection.
    /// </summary>
    public class ProjectsFeatureRegistration : IFeatureRegistration
    {
        /// <summary>
        /// Keeps no state of its own. Calling it twice on the same collection adds every
        /// registration again, and for a single resolve the last registration added for a service
        /// type wins.
        /// </summary>
        public void RegisterFeature(IServiceCollection services)
        {
            // One repository instance is shared by every consumer, including the singleton use
            // cases below, so any state it keeps lives for the whole application.
            services.AddSingleton<IProjectRepository, ProjectRepository>();
            // Transient registrations give every consumer a fresh instance. Singletons share one
            // instance for the application's lifetime.
            services.AddTransient<IListOrderRepository, ListOrderRepository>();
            // A singleton that takes a transient dependency keeps the instance it received at
            // construction for the rest of the application. Transient registrations therefore give
            // fresh instances only to consumers that are themselves built anew.
            services.AddSingleton<IGetProjectsUseCase, GetProjectsUseCase>();
            services.AddSingleton<IGetLineToolAvailabilityUseCase, GetLineToolAvailabilityUseCase>();
            services.AddSingleton<ISubscribeToProjectChangesUseCase, SubscribeToProjectChangesUseCase>();
            services.AddTransient<IUpdateProjectCheckedStatusUseCase, UpdateProjectCheckedStatusUseCase>();
            services.AddTransient<IDeleteProjectUseCase, DeleteProjectUseCase>();
            services.AddTransient<IDeleteProjectsUseCase, DeleteProjectsUseCase>();
            services.AddTransient<IDeleteModelNodesUseCase, DeleteModelNodesUseCase>();
            services.AddTransient<IDeleteProfilesUseCase, DeleteProfilesUseCase>();
            services.AddTransient<IUpdateProjectUseCase, UpdateProjectUseCase>();
            services.AddTransient<IOpenInversionDialogUseCase, OpenInversionDialogUseCase>();
            services.AddTransient<IInversionService, InversionServiceAdapter>();
            services.AddTransient<IShowInversionDialogContract, ShowInversionDialogProvider>();
            services.AddTransient<IReorderListItemsUseCase, ReorderListItemsUseCase>();
            services.AddSingleton<IMapPointsEditorDialog, MapPointsEditorDialog>();
            services.AddSingleton<ICreateProfileDialogPort, CreateProfileDialogPort>();
            services.AddSingleton<ILineSearchRadiusDialogPort, LineSearchRadiusDialogPort>();
            // Registered under its concrete type so that the forwarding factories for the host
            // view model interface and the welcome overlay provider resolve this same instance
            // instead of creating new ones.
            services.AddSingleton<ProjectExplorerViewModel>();
            // This forwarding registration resolves the interface to the same singleton view model
            // as the concrete type.
            services.AddSingleton<IProjectExplorerHostViewModel>(sp => sp.GetRequiredService<ProjectExplorerViewModel>());
            services.AddSingleton<ProjectsService>();
            services.AddSingleton<IFileImportDialogPort, FileImportDialogPortAdapter>();
            services.AddSingleton<ISingleSoundingDialog, SingleSoundingDialogClient>();
            services.AddSingleton<IDigitalElevationModelDialogPort, DigitalElevationModelDialogPortAdapter>();
            services.AddSingleton<IReprocessDialogPort, ReprocessDialogPortAdapter>();
            services.AddSingleton<IWorkspaceWelcomePort, WorkspaceWelcomePortAdapter>();
            // The overlay provider is built once around the shared explorer view model. Both
            // overlay interfaces below forward to this instance.
            services.AddSingleton<ProjectWelcomeOverlayProvider>(sp => new ProjectWelcomeOverlayProvider(sp.GetRequiredService<ProjectExplorerViewModel>()));
            services.AddSingleton<IWelcomeOverlay>(sp => sp.GetRequiredService<ProjectWelcomeOverlayProvider>());
            services.AddSingleton<IProjectWelcomeOverlayContract>(sp => sp.GetRequiredService<ProjectWelcomeOverlayProvider>());
            services.AddSingleton<IProjectModelNodeData, ProjectModelNodeDataClient>();
            services.AddSingleton<IBaseMapOptionsPort, BaseMapOptionsPortAdapter>();
            services.AddSingleton<IMapProjectVisibilityContract, MapProjectVisibilityService>();
            services.AddSingleton<IProjectsMapVisibility, ProjectsMapVisibilityClient>();
            services.AddSingleton<IExportDialog, ExportService>();
            // Each of these type-based registrations creates its own ProjectsService instance,
            // distinct from the one resolved as ProjectsService itself.
            services.AddSingleton<IProjectMetadataReadContract, ProjectsService>();
            services.AddSingleton<IProjectTargetCurrentUpdateContract, ProjectsService>();
            services.AddSingleton<IProjectHeaderReadContract, ProjectsService>();
            services.AddSingleton<IProjectInversionService, ProjectsService>();
            services.AddSingleton<IResistivityGridSetPort, ResistivityGridSetPortAdapter>();
            services.AddSingleton<IMeanResistivityMapsProgressDialogPort, MeanResistivityMapsProgressDialogPortAdapter>();
            services.AddSingleton<IProjectProfileData, ProjectProfileDataClient>();
            services.AddSingleton<IProjectMapCustomizationPort, ProjectMapCustomizationService>();
            // The adapter wraps whatever workspace path provider is registered elsewhere.
            services.AddSingleton<IWorkspacePathPort>(sp => new WorkspacePathPortAdapter(sp.GetRequiredService<IWorkspacePathProviderContract>()));
            // The view is transient, so each resolve builds a new view.
            services.AddTransient<ProjectExplorerView>();
            services.AddSingleton<IInversionJobManagerPort, InversionJobManagerPortAdapter>();
            services.AddSingleton<IResistivityMapOpacityPort, ResistivityMapOpacityAdapter>();
            services.AddSingleton<IProjectListContract, ProjectListProviderService>();
            // Registering another implementation here would make resolving IActiveProject throw
            // InvalidCastException at the cast in the factory below.
            services.AddSingleton<IActiveProjectService, ActiveProjectService>();
            // The cast requires IActiveProjectService to stay registered as ActiveProjectService.
            // Both interfaces then share one instance.
            services.AddSingleton<IActiveProject>(sp => (ActiveProjectService)sp.GetRequiredService<IActiveProjectService>());
            // The factory receives the same singleton authority that is registered above.
            services.AddSingleton<IActiveProjectScopeFactory, ActiveProjectScopeFactory>();
        }
    }
}
