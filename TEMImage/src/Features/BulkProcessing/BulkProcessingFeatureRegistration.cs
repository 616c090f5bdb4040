/*
 * Registers the bulk-processing feature with the dependency-injection container: a transient
 * service client and view model, a dialog that pairs the view with its dialog info, and the dialog
 * contract.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.BulkProcessing.Domain.Entities;
using TEMImage.Features.BulkProcessing.Domain.Interfaces;
using TEMImage.Features.BulkProcessing.Presentation.ViewModels;
using TEMImage.Features.BulkProcessing.Presentation.Views;
using TEMImage.Features.BulkProcessing.Service;
using TEMImage.Shared.Contracts.BulkProcessing;
using TEMImage.Shared.Extensions;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.BulkProcessing;

public sealed class BulkProcessingFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        services.AddTransient<IBulkProcessingService, BulkProcessingClient>();
        services.AddTransient<BulkProcessingViewModel>();
        services.RegisterDialog<BulkProcessingView, BulkProcessingDialogInfo>(true);
        // Registered as a singleton, so every resolution of the dialog contract gets one shared
        // instance.
        services.AddSingleton<IBulkProcessingDialogContract, BulkProcessingDialogService>();
    }
}
