/*
 * Registers the Data Plot feature's repositories, use cases, services and shell view model with
 * the dependency injection container when RegisterFeature is called. Each line maps an interface
 * to a class, and the only choice made per line is the lifetime.
 */
using TEMImage.Features.DataPlot.Data.Repositories;
using TEMImage.Features.DataPlot.Domain.Interfaces;
using TEMImage.Features.DataPlot.Domain.UseCases.Implementations;
using TEMImage.Features.DataPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.DataPlot.Presentation.ViewModels;
using TEMImage.Features.DataPlot.Service;
using TEMImage.Shared.Interfaces;
using Microsoft.Extensions.DependencyInjection;

namespace TEMImage.Features.DataPlot;

public class DataPlotFeatureRegistration : IFeatureRegistration
{
    /// <summary>
    /// Singletons are created once per container and shared by every consumer, so the two
    /// repositories, the last-viewed-line memory and the active-project client are single shared
    /// instances. Everything registered as transient is built fresh on each resolve, including
    /// every shell view model.
    /// </summary>
    public void RegisterFeature(IServiceCollection services)
    {
        //Data
        services.AddSingleton<IDataStackRepository, DataStackRepository>();
        services.AddSingleton<ILineRepository, LineRepository>();

        
        //Use Cases
        services.AddTransient<IShowStationStackDataUseCase, ShowStationStackDataUseCase>();
        services.AddTransient<IShowRawStackDataUseCase, ShowRawStackDataUseCase>();
        services.AddTransient<IGetProjectSectionsUseCase, GetProjectSectionsUseCase>();
        services.AddTransient<IGetLineUidByNumberUseCase, GetLineUidByNumberUseCase>();
        services.AddTransient<IOpenSoundingPlotForStationsUseCase, OpenSoundingPlotForStationsUseCase>();
        services.AddTransient<ITryUpdateSoundingPlotSelectionUseCase, TryUpdateSoundingPlotSelectionUseCase>();
        services.AddTransient<ISetDataPlotPointFilteringUseCase, SetDataPlotPointFilteringUseCase>();
        services.AddTransient<IFlipSignUseCase, FlipSignUseCase>();
        services.AddTransient<ISubscribeToDataStackChangesUseCase, SubscribeToDataStackChangesUseCase>();
        services.AddTransient<IManageDataPlotYAxisBoundsUseCase, ManageDataPlotYAxisBoundsUseCase>();

        //Services
        services.AddTransient<IDataPlotSoundingPlot, DataPlotSoundingPlotService>();
        services.AddTransient<IDataPlotFilteringService, DataPlotFilteringService>();
        services.AddTransient<IDataPlotGateProcessing, DataPlotGateProcessingClient>();
        services.AddTransient<IDataPlotBoundsService, DataPlotBoundsService>();
        services.AddTransient<IDataPlotProjectListService, DataPlotProjectListService>();
        // Both of these are singletons, so every transient consumer, including each new shell view
        // model, receives the same instance.
        services.AddSingleton<ILastViewedLineMemory, LastViewedLineMemoryClient>();
        services.AddSingleton<IDataPlotActiveProject, DataPlotActiveProjectClient>();
        services.AddTransient<IDataPlotRunInversion, DataPlotRunInversionClient>();

        //ViewModel
        services.AddTransient<DataPlotShellViewModel>();
    }
}
