using Microsoft.Extensions.DependencyInjection;
using SyviNo.Shared.ApplicationSettings.Service;
using SyviNo.Shared.Contracts.Updater;
using SyviNo.Shared.Extensions;
using SyviNo.Shared.Interfaces;
using SyviNo.Features.Updater.Domain.Entities;
using SyviNo.Features.Updater.Domain.Interfaces;
using SyviNo.Features.Updater.Infrastructure;
using SyviNo.Features.Updater.Presentation.ViewModels;
using SyviNo.Features.Updater.Presentation.Views;
using SyviNo.Features.Updater.Service;
using SyviNo.Features.Updater.Settings;
using Velopack.Locators;

namespace SyviNo.Features.Updater;

public class UpdaterFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.RegisterSettings<UpdaterSettings>();

        // ── Velopack ──
        services.AddSingleton<IVelopackLocator>(VelopackLocator.Current);

        // Singleton so the update scheduled during a session is the one found at exit, even though
        // update managers are transient.
        services.AddSingleton<IUpdateSchedule, UpdateSchedule>();
        services.AddTransient<IUpdateManager, VelopackUpdateManagerAdapter>();
        services.AddSingleton<ILicensePort, LicensePortAdapter>();

        // ── Update Dialog ──
        services.AddTransient<UpdateDialogViewModel>();
        // Singleton service, yet it holds whichever transient IUpdateManager was resolved when it
        // was first created.
        services.AddSingleton<IUpdateDialogContract, UpdateDialogService>();

        // Registered as persistent, so the same dialog instance is reused across shows.
        services.RegisterDialog<UpdateDialogView, UpdateDialogInfo>(persistent: true);
    }
}
