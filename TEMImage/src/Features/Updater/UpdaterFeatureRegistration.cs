/*
 * Registers the updater feature's services with dependency injection, and chooses each lifetime
 * according to whether state must be shared. The schedule, license port, dialog service and dialog
 * are singletons, while the update manager and view model are transient.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.Updater;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;
using TEMImage.Features.Updater.Domain.Entities;
using TEMImage.Features.Updater.Domain.Interfaces;
using TEMImage.Features.Updater.Infrastructure;
using TEMImage.Features.Updater.Presentation.ViewModels;
using TEMImage.Features.Updater.Presentation.Views;
using TEMImage.Features.Updater.Service;
using TEMImage.Features.Updater.Settings;
using Velopack.Locators;

namespace TEMImage.Features.Updater;

public class UpdaterFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.RegisterSettings<UpdaterSettings>();

        // ── Velopack ──
        services.AddSingleton<IVelopackLocator>(VelopackLocator.Current);

        // Must stay a singleton: the pending update lives in this instance, so every resolver has
        // to share it for a scheduled update to be found later.
        services.AddSingleton<IUpdateSchedule, UpdateSchedule>();
        services.AddTransient<IUpdateManager, VelopackUpdateManagerAdapter>();
        services.AddSingleton<ILicensePort, LicensePortAdapter>();

        // ── Update Dialog ──
        services.AddTransient<UpdateDialogViewModel>();
        services.AddSingleton<IUpdateDialogContract, UpdateDialogService>();

        services.RegisterDialog<UpdateDialogView, UpdateDialogInfo>(singleton: true);
    }
}
