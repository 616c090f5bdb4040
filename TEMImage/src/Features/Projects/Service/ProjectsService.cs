using System;
using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.DataStacking;
using TEMImage.Shared.Contracts.LupusInversion;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Hosts use cases that need cross-cutting orchestration — most notably
/// <see cref="IProjectInversionService.RunInversionOnProjectAsync"/>, which
/// hands a project off to the inversion pipeline. The dep on
/// <see cref="IRunInversionContract"/> lives here so the features don't have
/// to take a direct dependency on the inversion implementation.
/// </summary>
public sealed class ProjectsService : IProjectMetadataReadContract, IProjectTargetCurrentUpdateContract, IProjectHeaderReadContract, IProjectInversionService
{
    private readonly IProjectRepository _repo;
    private readonly IRunInversionContract _runInversion;

    /// <summary>Initializes a new instance of the <see cref="ProjectsService"/> class.</summary>
    /// <param name="repo">
    /// The <see cref="IProjectRepository"/> implementation backing all project data access.
    /// </param>
    /// <param name="runInversion">
    /// The late-bound contract that builds and executes the inversion pipeline.
    /// </param>
    public ProjectsService(IProjectRepository repo, IRunInversionContract runInversion)
    {
        // Fails at construction instead of on first use, so a missing registration shows up when
        // the service is built.
        _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        _runInversion = runInversion ?? throw new ArgumentNullException(nameof(runInversion));
    }

    /// <summary>
    /// Builds and executes an inversion pipeline for the specified project via the late-bound
    /// <see cref="IRunInversionContract"/>.
    /// </summary>
    /// <param name="projectId">
    /// The identifier of the project to invert.
    /// </param>
    /// <param name="ct">
    /// Cancellation token forwarded to the underlying inversion pipeline.
    /// </param>
    /// <returns>A task that completes when the inversion has finished.</returns>
    public async Task RunInversionOnProjectAsync(long projectId, CancellationToken ct = default)
    {
        // ConfigureAwait(false) lets the continuation run off the UI context, so callers must not
        // touch UI state after awaiting this without marshalling back.
        await _runInversion.RunAsync(projectId, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Loads the metadata fields for the specified project, or <c>null</c> when no project
    /// with that identifier exists.
    /// </summary>
    /// <param name="projectId">
    /// The identifier of the project to load metadata for.
    /// </param>
    /// <param name="ct">
    /// Cancellation token; not forwarded to the repository read.
    /// </param>
    /// <returns>
    /// A task that resolves to the project metadata DTO, or <c>null</c> when no project with the
    /// given identifier exists.
    /// </returns>
    public async Task<ProjectMetadataDto?> GetAsync(long projectId, CancellationToken ct = default)
    {
        // The token is not passed on, so cancellation has no effect once the read has started.
        Project? p = await _repo.GetByIdAsync(projectId);
        return p == null ? null : new ProjectMetadataDto(p.TxNTurns, p.TxArea, p.UniformErrorStd, p.LowMomentTargetCurrent, p.HighMomentTargetCurrent);
    }

    /// <summary>Persists the user-supplied low and high moment target currents for the
    /// specified project.</summary>
    /// <param name="projectUid">
    /// The project unique identifier.
    /// </param>
    /// <param name="lowMomentTarget">
    /// The target current for the low moment channel.
    /// </param>
    /// <param name="highMomentTarget">
    /// The target current for the high moment channel.
    /// </param>
    /// <param name="ct">
    /// Cancellation token; not forwarded to the repository calls.
    /// </param>
    /// <returns>A task that completes when the persisted values are saved.</returns>
    /// <exception cref="System.InvalidOperationException">
    /// Thrown when no project with the given identifier is found in the database.
    /// </exception>
    public async Task UpdateTargetCurrentsAsync(int projectUid, double lowMomentTarget, double highMomentTarget, CancellationToken ct = default)
    {
        // Read-modify-save with no lock: two concurrent updates to the same project can overwrite
        // each other's values.
        Project? p = await _repo.GetByIdAsync(projectUid) ?? throw new InvalidOperationException($"Project {projectUid} not found");
        p.LowMomentTargetCurrent = lowMomentTarget;
        p.HighMomentTargetCurrent = highMomentTarget;
        await _repo.SaveAsync(p);
    }

    /// <summary>
    /// Explicit implementation because IProjectMetadataReadContract already owns the public
    /// GetAsync name, and the id types differ (int here, long there).
    /// </summary>
    async Task<ProjectHeaderDto?> IProjectHeaderReadContract.GetAsync(int projectUid, CancellationToken ct)
    {
        Project? p = await _repo.GetByIdAsync(projectUid);
        // Header fields missing in storage come out as 0, so callers cannot tell "unset" from a
        // real zero.
        return p == null ? null
            : new ProjectHeaderDto(
                p.SampleFrequencyMHz ?? 0,
                p.LMStackSize ?? 0,
                p.HMStackSize ?? 0,
                p.LMOnTime ?? 0,
                p.HMOnTime ?? 0,
                p.LMPeriodTime ?? 0,
                p.HMPeriodTime ?? 0);
    }
}
