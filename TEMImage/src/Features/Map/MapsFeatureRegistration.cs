/*
 * Registers the map feature's services, view models and views in the dependency injection
 * container. Nearly all of them are singletons, so one map, one map control and one set of
 * handlers are shared across the app. Several interfaces are registered through factory lambdas
 * that resolve an already registered concrete type, so two service types hand out the same
 * instance instead of two separate objects. Only the basemap manager view model and its dialog
 * service are transient, which gives each dialog open a fresh instance.
 */
using Microsoft.Extensions.DependencyInjection;
using Mapsui;
using Mapsui.UI.Avalonia;
using TEMImage.Features.Map.Data.Repositories;
using TEMImage.Features.Map.Domain.Interfaces;
using TEMImage.Features.Map.Domain.UseCases.Implementations;
using TEMImage.Features.Map.Domain.UseCases.Interfaces;
using TEMImage.Features.Map.Presentation.Components.Basemap;
using TEMImage.Features.Map.Presentation.Components.LayerNavigation;
using TEMImage.Features.Map.Presentation.Components.ModelNode;
using TEMImage.Features.Map.Presentation.Components.Profile;
using TEMImage.Features.Map.Presentation.ViewModels;
using TEMImage.Features.Map.Presentation.Views;
using TEMImage.Features.Map.Service;
using TEMImage.Features.Map.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.Map;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.Map;

public class MapsFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        // A single map model and a single map control are shared by every consumer that resolves
        // them.
        services.AddSingleton<Mapsui.Map>();
        services.AddSingleton<MapControl>();

        // Basemap settings (discovered by ApplicationSettings)
        services.RegisterSettings<BaseMapSettings>();
        // Forwards the interface-typed reader to the concrete-typed one so that both resolve to
        // one reader. The assignment compiles only because the reader interface is covariant, and
        // resolution throws if no concrete reader is registered.
        services.AddSingleton<ISettingReader<IBaseMapSettings>>(sp => sp.GetRequiredService<ISettingReader<BaseMapSettings>>());
        services.AddSingleton<IMapDataRepository, MapDataRepository>();
        services.AddSingleton<IMapCustomizationRepository, MapCustomizationRepository>();
        services.AddSingleton<IBaseMapLayerFactory, BaseMapLayerFactory>();
        services.AddSingleton<IGetBaseMapOptionsUseCase, GetBaseMapOptionsUseCase>();
        services.AddSingleton<ILineCustomizationOptionsUseCase, LineCustomizationOptionsUseCase>();
        services.AddSingleton<IBaseMapOptionsContract, BaseMapOptionsContractService>();
        services.AddSingleton<IMapRasterLayerContract, MapRasterLayerProvider>();
        services.AddSingleton<IMapCustomizationServiceContract, MapCustomizationProviderService>();

        services.AddSingleton<IMapService, MapService>();
        // The cast ties the station index to the same MapService instance. It throws if
        // IMapService is ever mapped to a different implementation.
        services.AddSingleton<IMapStationIndexContract>(sp => (MapService)sp.GetRequiredService<IMapService>());

        services.AddSingleton<IProfileDrawingPort, ProfileDrawingPortAdapter>();
        services.AddSingleton<IModelNodeDataPort, ModelNodeDataPortAdapter>();
        services.AddSingleton<ILayerNavigationPort, LayerNavigationPortAdapter>();

        services.AddSingleton<MapBasemapHandler>();
        services.AddSingleton<MapProfileHandler>();
        services.AddSingleton<MapModelNodeHandler>();
        services.AddSingleton<IMapViewportMemory, MapViewportMemoryClient>();
        services.AddSingleton<IMapProjectVisibility, MapProjectVisibilityClient>();
        services.AddSingleton<MapDataViewModel>();
        // The data view model doubles as the raster layer sink, so the sink and MapDataViewModel
        // resolve to the same singleton instance.
        services.AddSingleton<IMapRasterLayerSink>(sp => sp.GetRequiredService<MapDataViewModel>());
        services.AddSingleton<MapDisplayViewModel>();
        services.AddSingleton<LayerNavigationViewModel>();

        // Compose the standalone Map shell wiring map + data panels.
        services.AddSingleton<MapShellViewModel>();
        // The shell host interface resolves to the same MapShellViewModel singleton.
        services.AddSingleton<IMapShellHostViewModel>(sp => sp.GetRequiredService<MapShellViewModel>());
        services.AddSingleton<MapShellView>();

        // Basemap manager dialog (transient per open request)
        services.AddTransient<BasemapManagerViewModel>();
        services.RegisterDialog<BasemapManagerView, Domain.Entities.MapsDialogInfo>();
        services.AddTransient<IBasemapManagerDialogService, BasemapManagerDialogService>();
    }

}
