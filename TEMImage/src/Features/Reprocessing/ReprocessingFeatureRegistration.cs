/*
 * Registers the reprocessing feature's services with the dependency-injection container, binding
 * each reprocessing port and shared contract interface to the class that implements it here.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.Reprocessing.Data;
using TEMImage.Features.Reprocessing.Domain.Interfaces;
using TEMImage.Features.Reprocessing.Domain.UseCases.Implementations;
using TEMImage.Features.Reprocessing.Domain.UseCases.Interfaces;
using TEMImage.Features.Reprocessing.Service;
using TEMImage.Shared.Contracts.Reprocessing;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.Reprocessing;

public class ReprocessingFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        // Every binding is transient, so each resolution creates a new instance; the adapters and
        // dialog service get their own dependencies resolved through these same registrations.
        services.AddTransient<IReprocessRepository, ReprocessRepository>();
        services.AddTransient<IReprocessingPipeline, ReprocessingPipelineAdapter>();
        services.AddTransient<ILineMembershipRebuilder, LineMembershipRebuildAdapter>();
        services.AddTransient<IReprocessProjectUseCase, ReprocessProjectUseCase>();
        services.AddTransient<IReprocessProjectContract, ReprocessProjectContractAdapter>();
        services.AddTransient<IReprocessDialogContract, ReprocessDialogService>();
    }
}
