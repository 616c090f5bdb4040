/*
 * Registers the Lupus inversion feature with the dependency-injection container: paths and
 * monitor, repository, use cases, view models, dialogs, process factory, license gate, and the
 * providers behind the shared contract interfaces that other parts of the app resolve. Most
 * services are singletons that live for the whole app, while a few use cases and view models are
 * transient and built anew on each resolution. A singleton that takes a transient in its
 * constructor keeps that one instance for its lifetime. Two kinds of forwarding registration make
 * one instance answer to more than one service type, so state held in that instance is shared.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.LupusInversion.Data;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Implementations;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Features.LupusInversion.Infrastructure;
using TEMImage.Features.LupusInversion.Presentation.ViewModels;
using TEMImage.Features.LupusInversion.Presentation.Views;
using TEMImage.Features.LupusInversion.Service;
using TEMImage.Features.LupusInversion.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.LupusInversion;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.LupusInversion
{
    public sealed class LupusInversionFeatureRegistration : IFeatureRegistration
    {
        public void RegisterFeature(IServiceCollection services)
        {
            // Shared services
            services.AddSingleton<IInversionPaths, InversionPaths>();
            services.AddSingleton<InversionMonitor>();

            // Repositories
            services.AddSingleton<ILupusInversionRepository, LupusInversionRepository>();

            // Use Cases
            services.AddTransient<ICreateLupusInputUseCase, CreateLupusInputUseCase>();
            services.AddSingleton<ICalculateThicknessesUseCase, CalculateThicknessesUseCase>();

            // Job manager, one instance behind both its concrete type and its interface
            services.AddSingleton<InversionJobManager>();
            // Forwards to the concrete singleton so both types resolve to the same job manager. A
            // plain AddSingleton<IInversionJobManager, InversionJobManager> would build a second
            // instance with its own separate state.
            services.AddSingleton<IInversionJobManager>(sp => sp.GetRequiredService<InversionJobManager>());

            // View Models
            services.AddTransient<LupusInversionViewModel>();

            // Settings
            services.RegisterSettings<LupusInversionSettings>();
            // Both narrower settings interfaces resolve to the one reader for
            // LupusInversionSettings, so they see the same values. GetRequiredService throws at
            // resolution if RegisterSettings has not made that reader resolvable, and the lambda
            // compiles only because that reader converts to the interface-typed reader.
            services.AddSingleton<ISettingReader<ILupusRunSettings>>(sp => sp.GetRequiredService<ISettingReader<LupusInversionSettings>>());
            services.AddSingleton<ISettingReader<ILupusExecutableSettings>>(sp => sp.GetRequiredService<ISettingReader<LupusInversionSettings>>());

            // Views
            services.RegisterDialog<LupusInversionView, InversionDialogInfo>();
            // The status dialog's view model is transient, so each resolution of it starts with
            // fresh state.
            services.AddTransient<InversionStatusViewModel>();
            services.RegisterDialog<InversionStatusView, StatusDialogInfo>();

            // Process
            services.AddSingleton<IInversionProcessFactory, InversionProcessFactory>();

            // Service — interface (contract) and concrete class
            services.AddSingleton<ILupusDialogContract, LupusDialogService>();

            // Run gating by the instrument type's required license permission
            services.AddSingleton<IInversionInstrumentLicenseGate, InversionInstrumentLicenseGateClient>();

            // Inversion use cases
            services.AddSingleton<ICreateInversionUseCase, CreateInversionUseCase>();
            services.AddSingleton<IStartInversionUseCase, StartInversionUseCase>();
            services.AddTransient<IDeleteInversionRunUseCase, DeleteInversionRunUseCase>();
            services.AddTransient<ILupusJsonUseCase, LupusJsonUseCase>();
            services.AddSingleton<IGetInversionNamesUseCase, GetInversionNamesUseCase>();
            services.AddSingleton<IGetProtocolInfoUseCase, GetProtocolInfoUseCase>();
            services.AddSingleton<IGetProjectSectionsUseCase, GetProjectSectionsUseCase>();
            services.AddSingleton<ILoadInversionResultsUseCase, LoadInversionResultsUseCase>();
            services.AddSingleton<IGetInversionLogUseCase, GetInversionLogUseCase>();
            services.AddSingleton<IInversionRunPropertiesUseCase, InversionRunPropertiesUseCase>();
            services.AddTransient<IOpenRunFolderUseCase, OpenRunFolderUseCase>();

            // Contracts
            services.AddSingleton<IRunInversionContract, RunInversionContractAdapter>();
            // Each contract interface from Shared.Contracts maps to a provider in this feature,
            // and each provider is a singleton.
            services.AddSingleton<IModelNodeDataContract, ModelNodeDataProvider>();
            services.AddSingleton<IInversionDataFitContract, InversionDataFitProvider>();
            services.AddSingleton<IDeleteInversionContract, DeleteInversionProviderService>();
            services.AddSingleton<IInversionJobManagerContract, JobManagerProvider>();
            services.AddSingleton<IInversionPropertiesDialogContract, InversionPropertiesDialogProvider>();
        }
    }
}
