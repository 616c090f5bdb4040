using System.Collections.Generic;
using TEMImage.Features.Projects.Domain.Entities;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Reads and adds raw stack lines for a project.
/// </summary>
public interface ILineRepository
{
    Task<List<RawStackLine>> GetLinesByProjectAsync(Guid projectUid);
    /// <summary>
    /// This overload only stores the line; the overload below also links it to the project's
    /// stations.
    /// </summary>
    Task AddLineAsync(RawStackLine line);
    /// <summary>Persist the line and link membership to stations of <paramref name="projectUid"/>.</summary>
    Task AddLineAsync(RawStackLine line, Guid projectUid);
}
