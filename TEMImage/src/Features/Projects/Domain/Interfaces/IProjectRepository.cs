using System.Collections.Generic;
using System.Threading.Tasks;
using TEMImage.Features.Projects.Domain.Entities;
using TEMImage.Features.Projects.Domain.ValueObjects;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Stores projects and carries the Project-List state for each one.
/// </summary>
public interface IProjectRepository
{
    Task<IReadOnlyList<Project>> GetAllAsync(CancellationToken ct = default);
    Task<Project?> GetByIdAsync(long id, CancellationToken ct = default);
    /// <summary>
    /// Returns the project's integer id.
    /// </summary>
    Task<int> SaveAsync(Project project, CancellationToken ct = default);
    /// <summary>
    /// Deletes one project; the batch form reports which ids were actually removed.
    /// </summary>
    Task DeleteAsync(int id, CancellationToken ct = default);

    /// <summary>
    /// Deletes the given projects and returns ids that were actually deleted.
    /// </summary>
    Task<IReadOnlyList<int>> DeleteManyAsync(IReadOnlyList<int> ids, CancellationToken ct = default);

    /// <summary>
    /// Persists the checked/unchecked state of the project in the Project-List
    /// tree. A checked project is rendered on the map.
    /// </summary>
    Task<Result<int>> UpdateCheckedStatusAsync(int id, bool isChecked, CancellationToken ct = default);

    /// <summary>
    /// Tells whether the project has data the line tool can work with.
    /// Used by Project-List to enable/disable the GPS profile entry.
    /// </summary>
    Task<LineToolAvailability> GetLineToolAvailabilityAsync(int projectId, CancellationToken ct = default);

    /// <summary>
    /// Subscribe to project data invalidation signals. The signal carries no
    /// payload: consumers are expected to re-read their own projection.
    /// </summary>
    IDisposable Subscribe(Action callback);
}
