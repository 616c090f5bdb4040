/*
 * Registers the license feature with the dependency-injection container. The machine identifier,
 * the license engine adapter and the license service built on it are singletons, so each exists
 * once per container and all consumers share it. The dialog view model is transient, so every
 * resolution, such as each opening of the dialog, gets a new one. Settings and the dialog are
 * registered through shared extension helpers.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.License.Presentation.ViewModels;
using TEMImage.Features.License.Service;
using TEMImage.Features.License.Settings;
using TEMImage.Features.License.Presentation.Views;
using TEMImage.Features.License.Domain.Entities;
using TEMImage.Features.License.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;
using TEMImage.Features.License.Data.Adapters;

namespace TEMImage.Features.License
{
    public class LicenseFeatureRegistration : IFeatureRegistration
    {
        public void RegisterFeature(IServiceCollection services)
        {
            services.AddSingleton<PrefetchedMachineIdentifier>();

            // Provides ILicenseApi as singleton
            services.AddSingleton<ILicenseApi, LicenseAdapter>();

            // Provides ILicenseServiceContract as service registered in DI
            services.AddSingleton<ILicenseServiceContract, LicenseService>();

            // Register settings
            services.RegisterSettings<LicenseSettings>();

            // Register ViewModels
            services.AddTransient<LicenseDialogViewModel>();

            // Register Dialogs
            services.RegisterDialog<LicenseDialogView, LicenseDialogInfo>(true);
        }
    }
}
