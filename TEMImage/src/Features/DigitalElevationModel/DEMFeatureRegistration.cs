/*
 * Registers the digital elevation model feature's services in the dependency injection container:
 * HTTP and coordinate transform adapters, repositories, a GDAL raster reader, the use cases, an
 * online elevation source with its settings, and the view model, dialog and dialog service.
 * Infrastructure types are singletons shared by every consumer, while most use cases are
 * transient. Everything is added in one call, which has to run before the service provider is
 * built.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.DigitalElevationModel.Data.Adapters;
using TEMImage.Features.DigitalElevationModel.Data.Repositories;
using TEMImage.Features.DigitalElevationModel.Domain.Entities;
using TEMImage.Features.DigitalElevationModel.Domain.Interfaces;
using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Implementations;
using TEMImage.Features.DigitalElevationModel.Domain.UseCases.Interfaces;
using TEMImage.Features.DigitalElevationModel.Presentation.ViewModels;
using TEMImage.Features.DigitalElevationModel.Presentation.Views;
using TEMImage.Features.DigitalElevationModel.Service;
using TEMImage.Features.DigitalElevationModel.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.DigitalElevationModel;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.DigitalElevationModel
{
    public class DEMFeatureRegistration : IFeatureRegistration
    {
        /// <summary>
        /// The container creates each type only when it is first resolved, so the order of these
        /// calls does not control creation order. Registrations added after the provider is built
        /// are not seen by it.
        /// </summary>
        public void RegisterFeature(IServiceCollection services)
        {
            // Http client & transformation
            services.AddSingleton<Domain.Interfaces.IHttpClientFactory, Data.Adapters.HttpClientFactory>();
            // The first interface is qualified with its namespace because the name
            // IHttpClientFactory alone could resolve to a different type. As singletons, one
            // adapter instance is created on first request and reused.
            services.AddSingleton<ICoordinateTransformerFactory, CoordinateTransformFactory>();

            // Repos
            services.AddSingleton<ICoordinateRepository, CoordinateRepository>();
            services.AddSingleton<IEpsgRepository, EpsgRepository>();

            // Raster reader
            services.AddSingleton<IDemRasterReader, GdalDemRasterReader>();

            // UseCases
            services.AddTransient<IGetProjectsCoordinateDetailsUseCase, GetProjectCoordinateDetailsUseCase>();
            // Transient, so each resolution creates a new use case instance, and no instance is
            // shared between two consumers.
            services.AddTransient<ITransformCoordinateExtentUseCase, TransformCoodinateExtentUseCase>();
            services.AddTransient<IResetDigitalElevationUseCase, ResetDigitalElevationUseCase>();
            services.AddTransient<IOpenDemFileUseCase, OpenDemFileUseCase>();
            services.AddTransient<ISampleDemCoverageUseCase, SampleDemCoverageUseCase>();
            services.AddTransient<IGetProjectElevationTargetsUseCase, GetProjectElevationTargetsUseCase>();
            services.AddTransient<IApplyDemElevationsUseCase, ApplyDemElevationsUseCase>();
            // Registered as a singleton, unlike the other use cases, so one instance serves every
            // online elevation request for the application's lifetime.
            services.AddSingleton<IOnlineElevationSource, OpenElevationApiUseCase>();
            // The online source's settings type is registered next to it through the shared
            // RegisterSettings extension.
            services.RegisterSettings<OnlineElevationSettings>();


            // ViewModel & dialog
            services.AddTransient<DigitalElevationModelViewModel>();

            // The dialog is bound to DemDialogInfo, which the dialog service passes when opening
            // it for a project.
            services.RegisterDialog<DigitalElevationModelView, DemDialogInfo>(false);

            // Dialog service
            services.AddTransient<IDigitalElevationModelDialogContract, DigtialElevationModelDialogService>();
        }
    }
}
