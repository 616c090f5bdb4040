/*
 * Registers the data-stacking feature with the dependency-injection container: its stacking
 * settings, the station repository, the station filter client, the raw-stack use case and the
 * service other features call. Every registration is a singleton, so each resolves to one instance
 * shared for the life of the container.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.DataStacking.Data.Repositories;
using TEMImage.Features.DataStacking.Domain.Interfaces;
using TEMImage.Features.DataStacking.Domain.UseCases.Implementations;
using TEMImage.Features.DataStacking.Domain.UseCases.Interfaces;
using TEMImage.Features.DataStacking.Service;
using TEMImage.Features.DataStacking.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.DataStacking;

public sealed class DataStackingFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.RegisterSettings<StackingSettings>();

        services.AddSingleton<IStationStackingRepository, StationStackingRepository>();
        services.AddSingleton<IStationFilter, StationFilterClient>();
        services.AddSingleton<IProcessRawStackUseCase, ProcessRawStackUseCase>();
        // The two contract factories below resolve the service by this concrete type, so removing
        // this line makes GetRequiredService throw when either contract is resolved.
        services.AddSingleton<DataStackingService>();
        // Other features reach stacking only through these contracts, both served by one instance.
        services.AddSingleton<IDataStackingImportContract>(sp => sp.GetRequiredService<DataStackingService>());
        services.AddSingleton<IDataStackingSettingsContract>(sp => sp.GetRequiredService<DataStackingService>());
    }
}
