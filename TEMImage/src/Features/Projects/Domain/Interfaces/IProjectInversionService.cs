using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Project-scoped inversion entry point.
/// </summary>
public interface IProjectInversionService
{
    /// <summary>
    /// Runs an inversion on the whole project.
    /// </summary>
    Task RunInversionOnProjectAsync(long projectId, System.Threading.CancellationToken ct = default);
}
