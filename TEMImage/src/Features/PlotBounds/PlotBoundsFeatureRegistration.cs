/*
 * Registers the plot bounds settings, repository, use cases and public contract service in the
 * container. Every registration is a singleton, so one instance of each is shared across the
 * application.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.PlotBounds.Data.Repositories;
using TEMImage.Features.PlotBounds.Domain.Interfaces;
using TEMImage.Features.PlotBounds.Domain.UseCases;
using TEMImage.Features.PlotBounds.Settings;
using TEMImage.Features.PlotBounds.Service;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.PlotBounds;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.PlotBounds;

public sealed class PlotBoundsFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.RegisterSettings<PlotBoundsSettings>();
        services.AddSingleton<IPlotBoundsRepository, PlotBoundsRepository>();
        services.AddSingleton<CalculateProjectPlotBoundsUseCase>();
        services.AddSingleton<ManageProjectPlotBoundsUseCase>();
        services.AddSingleton<ManageProjectPlotBoundsOverridesUseCase>();
        // The constructor of ProjectPlotBoundsService is internal, so the container cannot build
        // it by itself; this factory resolves its two use cases and calls it.
        services.AddSingleton<IProjectPlotBoundsContract>(sp => new ProjectPlotBoundsService(
            sp.GetRequiredService<ManageProjectPlotBoundsUseCase>(),
            sp.GetRequiredService<ManageProjectPlotBoundsOverridesUseCase>()));
    }
}
