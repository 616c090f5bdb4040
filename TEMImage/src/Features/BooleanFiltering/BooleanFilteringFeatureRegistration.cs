using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TEMImage.Features.BooleanFiltering.Data.Repositories;
using TEMImage.Features.BooleanFiltering.Domain.Interfaces;
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Implementations;
using TEMImage.Features.BooleanFiltering.Domain.UseCases.Interfaces;
using TEMImage.Features.BooleanFiltering.Service;
using TEMImage.Features.BooleanFiltering.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.BooleanFiltering;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.BooleanFiltering
{
    /// <summary>
    /// This class is responsible for registering the BooleanFiltering feature in the DI container.
    /// </summary>
    public class BooleanFilteringFeatureRegistration : IFeatureRegistration
    {
        /// <summary>
        /// Explicit "import my data/settings/implementations" deal with the container. 
        /// </summary>
        /// <param name="services">The service collection the feature is registered in.</param>
        public void RegisterFeature(IServiceCollection services)
        {
            //our settings
            services.RegisterSettings<FilterSettings>();
            services.AddSingleton<ISettingReader<IFilterSettings>>(sp => sp.GetRequiredService<ISettingReader<FilterSettings>>());

            // Register the feature's dependencies
            // Repositories
            services.AddSingleton<IBooleanFilteringRepository, BooleanFilteringRepository>();
            // Use cases
            services.AddSingleton<ITxCurrentFilterUseCase, TxCurrentFilterUseCase>();
            // Each use case is a singleton, so one instance serves every caller for the life of
            // the container and must not hold per-run state.
            services.AddSingleton<IFilterUseCase, FilterRawStackUseCase>();
            services.AddSingleton<IManuallyFilterGatesUseCase, ManuallyFilterGatesUseCase>();
            services.AddSingleton<IPostStackingFilterUseCase, PostStackingFilterUseCase>();
            // Services
            services.AddSingleton<BooleanFilteringService>();
            // Domain services implementing core contracts
            services.AddSingleton<IBooleanFilteringStackingService, BooleanFilteringStackingService>();
            // Registered only under the contract, so it cannot be resolved by its concrete type.
            services.AddSingleton<IPostStackingFilterContract, PostStackingFilterService>();
            // Shared contracts - other features access this feature via these contracts
            services.AddSingleton<IBooleanFilteringContract>(sp => sp.GetRequiredService<BooleanFilteringService>());
        }
    }
}
