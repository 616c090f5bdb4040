/*
 * Wires the Single Sounding feature into dependency injection: a repository, the
 * inversion-location adapter, two use cases, the shortcut settings, the view model, the window
 * bound to its request type, and the dialog service that other features call.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.SingleSounding.Data.Repositories;
using TEMImage.Features.SingleSounding.Domain.Interfaces;
using TEMImage.Features.SingleSounding.Domain.UseCases.Implementations;
using TEMImage.Features.SingleSounding.Domain.UseCases.Interfaces;
using TEMImage.Features.SingleSounding.Presentation;
using TEMImage.Features.SingleSounding.Presentation.ViewModels;
using TEMImage.Features.SingleSounding.Presentation.Windows;
using TEMImage.Features.SingleSounding.Service;
using TEMImage.Features.SingleSounding.Settings;
using TEMImage.Shared.ApplicationSettings.Service;
using TEMImage.Shared.Contracts.SingleSounding;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.SingleSounding;

public sealed class SingleSoundingFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        // Data: singleton repository
        services.AddSingleton<ISingleSoundingRepository, SingleSoundingRepository>();

        // Inter-feature ports / adapters
        services.AddTransient<IInversionLocationPort, InversionLocationAdapter>();

        // Use-cases
        services.AddTransient<IUpdateStationPositionUseCase, UpdateStationPositionUseCase>();
        // Transient registrations give each consumer that resolves them a new instance; only the
        // repository is shared as a singleton.
        services.AddTransient<IUtmToLatLongUseCase, UtmToLatLongUseCase>();

        // Keyboard shortcuts
        services.RegisterSettings<SingleSoundingShortcutSettings>();

        // Presentation layer
        services.AddTransient<SingleSoundingViewModel>();
        // Pairs the window with SingleSoundingDialogRequest, the type that the dialog service
        // passes to IWindowHost.ShowAsync.
        services.RegisterWindow<SingleSoundingWindow, SingleSoundingDialogRequest>();

        // Inter-feature contract + service
        services.AddTransient<ISingleSoundingDialogContract, SingleSoundingDialogService>();
    }
}
