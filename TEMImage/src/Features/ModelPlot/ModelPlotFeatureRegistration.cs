/*
 * Registers the model-plot feature with the dependency-injection container: its two settings
 * classes, the data repository, use cases, service clients, view models and color-scale pieces.
 * Most services are singletons, so every consumer shares one instance for the application's
 * lifetime. A few are transient, and several interfaces are mapped through factories onto a
 * concrete singleton that is already registered. These factories run lazily at resolution time, so
 * the order of the registrations here does not affect which instance they return.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.ModelPlot.Data.Repositories;
using TEMImage.Features.ModelPlot.Domain.Interfaces;
using TEMImage.Features.ModelPlot.Domain.UseCases.Implementations;
using TEMImage.Features.ModelPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.ModelPlot.Presentation.ViewModels;
using TEMImage.Features.ModelPlot.Service;
using TEMImage.Features.ModelPlot.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.ModelPlot;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.ColorScale;
using TEMImage.Shared.UI.Plot.ModelPlot;

namespace TEMImage.Features.ModelPlot;

public class ModelPlotFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        // Both settings classes are registered through the shared settings helper. The display
        // settings class is kept out of the preferences UI by its own attribute.
        services.RegisterSettings<ModelPlotSettings>();
        services.RegisterSettings<ModelPlotDisplaySettings>();
        services.AddSingleton<IModelPlotDataRepository, ModelPlotDataRepository>();
        services.AddSingleton<IModelBarWidth, ModelBarWidthClient>();
        services.AddSingleton<IPlotModelsUseCase, PlotModelsUseCase>();
        services.AddSingleton<ISubscribeToModelPlotChangesUseCase, SubscribeToModelPlotChangesUseCase>();
        // Transient: each resolution builds a new instance, unlike the singletons around it.
        services.AddTransient<IShowModelDataFitUseCase, ShowModelDataFitUseCase>();
        services.AddSingleton<IStationIndexLookupContract, ModelPlotService>();
        services.AddTransient<IModelPlotProjectListService, ModelPlotProjectListService>();
        services.AddTransient<IModelPlotSoundingFit, ModelPlotSoundingFitClient>();
        services.AddSingleton<IModelPlotActiveProject, ModelPlotActiveProjectClient>();
        services.AddSingleton<IModelPlotSingleSounding, ModelPlotSingleSoundingClient>();

        // One adapter instance backs both the feature port and the shared display-settings contract.
        services.AddSingleton<ModelPlotDisplayContractAdapter>();
        services.AddSingleton<IModelPlotDisplaySettingsPort>(sp =>
            sp.GetRequiredService<ModelPlotDisplayContractAdapter>());
        services.AddSingleton<IModelPlotDisplaySettingsContract>(sp =>
            sp.GetRequiredService<ModelPlotDisplayContractAdapter>());

        services.AddSingleton<ModelPlotShellViewModel>();
        services.AddSingleton<ModelPlotViewModel>();
        services.AddSingleton<IColorScaleViewModel, ColorScaleViewModel>();
        // The factory returns the shell view-model singleton registered above, so the color-scale
        // menu host and the shell are the same object. Resolution throws if that concrete
        // registration is removed.
        services.AddSingleton<IColorScaleMenuHost>(sp => sp.GetRequiredService<ModelPlotShellViewModel>());
    }
}
