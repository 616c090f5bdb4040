/*
 * Registers the sounding plot services with the dependency-injection container: the repository,
 * the host view model and the service contract are shared singletons, while use cases, filter and
 * stacking services, the bounds adapter and the decay plots are built fresh on each request.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.SoundingPlot.Data.Repositories;
using TEMImage.Features.SoundingPlot.Domain.Interfaces;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Implementations;
using TEMImage.Features.SoundingPlot.Domain.UseCases.Interfaces;
using TEMImage.Features.SoundingPlot.Presentation.ViewModels;
using TEMImage.Features.SoundingPlot.Service;
using TEMImage.Shared.Contracts.SoundingPlot;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.UI.Abstractions;

namespace TEMImage.Features.SoundingPlot;

/// <summary>
/// DI registration for the Sounding Plot feature slice.
/// </summary>
public sealed class SoundingPlotFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        // Singleton, so every use case resolved later shares this one repository instance and
        // whatever state it holds.
        services.AddSingleton<ISoundingPlotRepository, SoundingPlotRepository>();
        services.AddTransient<IShowSoundingPlotUseCase, ShowSoundingPlotUseCase>();
        services.AddTransient<IGetSoundingLineStationIdsUseCase, GetSoundingLineStationIdsUseCase>();
        services.AddTransient<IResolveDataFitStationsUseCase, ResolveDataFitStationsUseCase>();
        services.AddTransient<ISoundingPlotFilterService, SoundingPlotFilterService>();
        services.AddTransient<ISetSoundingPointFilteringUseCase, SetSoundingPointFilteringUseCase>();
        services.AddTransient<IAddSoundingPointStdUseCase, AddSoundingPointStdUseCase>();
        services.AddTransient<IResetSoundingPointStdUseCase, ResetSoundingPointStdUseCase>();
        services.AddTransient<ISoundingPlotStackingService, SoundingPlotStackingService>();
        services.AddTransient<ISoundingPlotBoundsPort, SoundingPlotBoundsAdapter>();
        services.AddTransient<SoundingPlotViewModel>();
        // The host interface has its own singleton registration, so the host gets one lasting view
        // model that is separate from the transient ones resolved directly or through the decay
        // plot interfaces.
        services.AddSingleton<ISoundingPlotHostViewModel, SoundingPlotViewModel>();
        // The factory runs on each resolution, so a view that asks for both decay plot interfaces
        // gets two separate view models, each limited to project Y-axis bounds.
        services.AddTransient<ISoundingDecayPlot>(sp => CreateEmbeddedDecayPlot(sp));
        services.AddTransient<ISoundingDecayPlotLoader>(sp => CreateEmbeddedDecayPlot(sp));
        services.AddSingleton<ISoundingPlotServiceContract, SoundingPlotService>();
    }

    private static SoundingPlotViewModel CreateEmbeddedDecayPlot(IServiceProvider sp)
    {
        var decayPlot = sp.GetRequiredService<SoundingPlotViewModel>();
        decayPlot.UseProjectYAxisBoundsOnly = true;
        return decayPlot;
    }
}
