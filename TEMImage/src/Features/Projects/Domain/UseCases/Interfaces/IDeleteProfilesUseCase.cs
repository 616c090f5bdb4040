/*
 * Deletes profiles by id and returns a list of ids.
 */
namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IDeleteProfilesUseCase
{
    Task<IReadOnlyList<long>> ExecuteAsync(IReadOnlyList<long> profileIds, CancellationToken ct = default);
}
