/*
 * Wires the line-intervals feature into dependency injection, binding each repository, algorithm,
 * use case, dialog and contract adapter to its implementation as a singleton. The container builds
 * one instance of each on first request and reuses it, so state is shared app-wide.
 * LineDivisionCoordinator is registered by concrete type and re-exposed as a feature startup, so
 * startup code and direct consumers reach one object.
 */
namespace TEMImage.Features.LineIntervals;

using Microsoft.Extensions.DependencyInjection;
using TEMImage.Features.LineIntervals.Data;
using TEMImage.Features.LineIntervals.Data.Repositories;
using TEMImage.Features.LineIntervals.Domain.Interfaces;
using TEMImage.Features.LineIntervals.Domain.UseCases.Implementations;
using TEMImage.Features.LineIntervals.Domain.UseCases.Interfaces;
using TEMImage.Features.LineIntervals.Presentation.Infrastructure;
using TEMImage.Features.LineIntervals.Service;
using TEMImage.Shared.Contracts.LineIntervals;
using TEMImage.Shared.Interfaces;

public class LineIntervalsFeatureRegistration : IFeatureRegistration
{
    /// <summary>
    /// Order here doesn't affect resolution; constructor dependencies are looked up when a service
    /// is first resolved, not when it is added.
    /// </summary>
    public void RegisterFeature(IServiceCollection services)
    {
        services.AddSingleton<ILineIntervalTrackRepository, LineIntervalTrackRepository>();
        services.AddSingleton<ILineDivisionAlgorithm, DrivingDirectionLineDivision>();
        services.AddSingleton<IPreviewLineDivisionUseCase, PreviewLineDivisionUseCase>();
        services.AddSingleton<ILineConfigRepository, LineConfigRepository>();
        services.AddSingleton<ILineConfigActivationRepository, LineConfigActivationRepository>();
        services.AddSingleton<ILineDivisionTransaction, LineDivisionTransaction>();
        services.AddSingleton<IDrawnLineRepository, DrawnLineRepository>();
        services.AddSingleton<IRebuildLineMembershipsContract, RebuildLineMembershipsContractAdapter>();
        services.AddSingleton<ILineToolCapabilityRepository, LineToolCapabilityRepository>();
        services.AddSingleton<ILineDivisionGate, LineDivisionGate>();
        services.AddSingleton<ILineDivisionProgressDialog, LineDivisionProgressDialog>();
        services.AddSingleton<ILinePartitionChangeWorkflow, LinePartitionChangeWorkflow>();
        services.AddSingleton<ICreateAndActivateLineConfigUseCase, CreateAndActivateLineConfigUseCase>();
        services.AddSingleton<IDeleteLineConfigUseCase, DeleteLineConfigUseCase>();
        services.AddSingleton<ILineFileParser, LineFileParserClient>();
        services.AddSingleton<IImportLineFileAsConfigUseCase, ImportLineFileAsConfigUseCase>();
        services.AddSingleton<LineDivisionCoordinator>();
        // The factory resolves the concrete registration instead of mapping the type again, which
        // would construct a second coordinator.
        services.AddSingleton<IFeatureStartup>(sp => sp.GetRequiredService<LineDivisionCoordinator>());
    }
}
