/*
 * Registers the mean resistivity map feature with the dependency injection container:
 * interpolation and grid stack use cases, repositories, the PNG renderer and map builder, the
 * coordinator, dialog adapters, opacity and color scale services, grid set data access and the
 * feature's settings. Most registrations are singletons, and the progress window view model is
 * transient. Several concrete services are registered once and then exposed through an interface
 * by a factory that resolves the concrete type, so both lookups return the same object.
 */
using TEMImage.Features.MeanResistivityMaps.Data.Repositories;
using TEMImage.Features.MeanResistivityMaps.Domain.Entities;
using TEMImage.Features.MeanResistivityMaps.Domain.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Domain.UseCases;
using TEMImage.Features.MeanResistivityMaps.Domain.UseCases.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Presentation.Infrastructure;
using TEMImage.Features.MeanResistivityMaps.Presentation.ViewModels;
using TEMImage.Features.MeanResistivityMaps.Presentation.Views;
using TEMImage.Features.MeanResistivityMaps.Service;
using TEMImage.Features.MeanResistivityMaps.Service.Interfaces;
using TEMImage.Features.MeanResistivityMaps.Service.Rendering;
using TEMImage.Features.MeanResistivityMaps.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Contracts.MeanResistivityMaps;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace TEMImage.Features.MeanResistivityMaps;

public sealed class MeanResistivityMapsFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.AddSingleton<IResistivityInterpolationUseCase, ResistivityInterpolationUseCase>();
        services.AddSingleton<IBuildMeanResistivityGridStackUseCase, BuildMeanResistivityGridStackUseCase>();
        services.AddSingleton<IResistivityGridSetRepository, ResistivityGridSetRepository>();
        services.AddSingleton<IStationModelRepository, StationModelRepository>();
        services.AddSingleton<IModelEpsgProvider, ModelEpsgProvider>();
        services.AddSingleton<MeanResistivityPngRenderer>();
        services.AddSingleton<IMeanResistivityMapBuilder, MeanResistivityMapBuilder>();

        // The coordinator is registered as its concrete type first, and the interface registration
        // below resolves that type. Both therefore share one instance and its state. A plain
        // AddSingleton with interface and implementation would build a second, separate
        // coordinator.
        services.AddSingleton<MeanResistivityMapsCoordinator>();
        services.AddSingleton<IMeanResistivityMapsCoordinator>(
            static sp => sp.GetRequiredService<MeanResistivityMapsCoordinator>());

        services.AddSingleton<IMapRasterLayerService, MapRasterLayerService>();
        services.AddSingleton<IInversionRunOptionsProvider, InversionRunOptionsProvider>();
        services.AddSingleton<ICreateResistivityMapsDialogPort, CreateResistivityMapsDialogPortAdapter>();
        services.AddSingleton<ICreateResistivityMapsDialog, CreateResistivityMapsDialogContractAdapter>();
        services.AddSingleton<IMeanResistivityMapsProgressDialogContract, MeanResistivityMapsProgressDialogProvider>();
        services.AddTransient<MeanResistivityMapsProgressWindowViewModel>();
        services.RegisterDialog<MeanResistivityMapsProgressWindow, MeanResistivityMapsProgressDialogInfo>(true);
        services.AddSingleton<MeanResistivityColorScaleSync>();
        services.AddSingleton<ResistivityMapOpacityService>();
        services.AddSingleton<IResistivityMapOpacityContract>(
            static sp => sp.GetRequiredService<ResistivityMapOpacityService>());

        // The navigation adapter is built by hand from the coordinator interface and the color
        // scale sync, so it receives the same singleton instances that every other consumer of
        // those two services gets.
        services.AddSingleton<IMapLayerNavigationContract>(sp => new MapLayerNavigationAdapter(
            sp.GetRequiredService<IMeanResistivityMapsCoordinator>(),
            sp.GetRequiredService<MeanResistivityColorScaleSync>()));

        // This uses the same forwarding pattern as the coordinator and the opacity service, so the
        // concrete service and its data contract resolve to one shared instance.
        services.AddSingleton<ResistivityGridSetDataService>();
        services.AddSingleton<IResistivityGridSetDataContract>(
            static sp => sp.GetRequiredService<ResistivityGridSetDataService>());

        services.RegisterSettings<MeanResistivityMapsSettings>();
    }
}
