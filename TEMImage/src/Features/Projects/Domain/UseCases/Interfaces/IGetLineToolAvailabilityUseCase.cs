using System.Threading;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

/// <summary>
/// Tells whether the project has data the line tool can work with — the
/// Project-List gates the GPS profile entry on this.
/// </summary>
public interface IGetLineToolAvailabilityUseCase
{
    /// <summary>
    /// The Project-List uses the result to enable or disable the GPS profile entry.
    /// </summary>
    Task<LineToolAvailability> ExecuteAsync(int projectId, CancellationToken ct = default);
}
