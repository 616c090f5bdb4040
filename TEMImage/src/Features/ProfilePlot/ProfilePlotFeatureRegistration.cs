/*
 * Registers the profile plot feature's services with the dependency injection container. The two
 * repositories are transient and everything else is a singleton, so each singleton that takes a
 * repository keeps the instance it received for its whole lifetime.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.ProfilePlot.Data.Repositories;
using TEMImage.Features.ProfilePlot.Domain.Interfaces;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Implementations;
using TEMImage.Features.ProfilePlot.Domain.UseCases.Interfaces;
using TEMImage.Features.ProfilePlot.Presentation.Infrastructure;
using TEMImage.Features.ProfilePlot.Service;
using TEMImage.Shared.Contracts.ProfilePlot;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.ProfilePlot;

public sealed class ProfilePlotFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.AddTransient<IProfileListRepository, ProfileListRepository>();
        services.AddTransient<IStationModelRepository, StationModelRepository>();
        services.AddSingleton<IProfileChangeNotifier, ProfileChangeNotifier>();
        services.AddSingleton<ProfilePlotWindowManager>();
        // The factory resolves the ProfilePlotWindowManager registered just above, so the
        // IFeatureStartup entry and direct requests for the manager share one instance instead of
        // creating a second.
        services.AddSingleton<IFeatureStartup>(sp => sp.GetRequiredService<ProfilePlotWindowManager>());

        services.AddSingleton<IProfileModelDataBuilder, ProfileModelDataUseCase>();
        services.AddSingleton<IInversionRunsProvider, InversionRunsProvider>();
        services.AddSingleton<IProfileSummaryQuery, ProfileSummaryQuery>();
        services.AddSingleton<ICreateProfileUseCase, CreateProfileUseCase>();
        services.AddSingleton<IGetProfileUseCase, GetProfileUseCase>();
        services.AddSingleton<ICreateProfileContract, ProfileCreationContractService>();
        services.AddSingleton<IProfileLinesContract, ProfileLinesContractService>();
        services.AddSingleton<ProfileDataProvider>();
        services.AddSingleton<IProfileBarWidth, ProfileBarWidthClient>();
        // Same pattern as the window manager: IProfileDataContract maps to the single
        // ProfileDataProvider registered above.
        services.AddSingleton<IProfileDataContract>(sp => sp.GetRequiredService<ProfileDataProvider>());
    }
}
