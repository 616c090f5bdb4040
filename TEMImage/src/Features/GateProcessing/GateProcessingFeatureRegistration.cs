/*
 * Wires the gate processing feature into the dependency injection container. The contract resolves
 * to the provider, which pulls in the three use cases, and they in turn share the repository and
 * the filtering port.
 */
using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.GateProcessing.Domain.Interfaces;
using TEMImage.Features.GateProcessing.Domain.UseCases.Implementations;
using TEMImage.Features.GateProcessing.Domain.UseCases.Interfaces;
using TEMImage.Features.GateProcessing.Service;
using TEMImage.Shared.Contracts.GateProcessing;
using TEMImage.Shared.Interfaces;

namespace TEMImage.Features.GateProcessing;

public sealed class GateProcessingFeatureRegistration : IFeatureRegistration
{
    public void RegisterFeature(IServiceCollection services)
    {
        // The repository is a singleton, so every transient use case and every provider instance
        // reuses one repository object.
        services.AddSingleton<IGateProcessingRepository, Data.Repositories.GateProcessingRepository>();
        services.AddTransient<IFlipGatesUseCase, FlipGatesUseCase>();
        services.AddTransient<ISetGateFilteringUseCase, SetGateFilteringUseCase>();
        services.AddTransient<IGetGateSummaryUseCase, GetGateSummaryUseCase>();
        services.AddTransient<IManualGateFilteringPort, GateProcessingFilteringClient>();
        services.AddTransient<IGateProcessingContract, GateProcessingProvider>();
    }
}
