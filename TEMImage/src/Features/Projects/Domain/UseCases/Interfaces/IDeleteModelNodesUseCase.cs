using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Features.Projects.Domain.UseCases.Interfaces;

public interface IDeleteModelNodesUseCase
{
    /// <summary>
    /// Deletes model-node roots selected in Project-List. Returns ids actually deleted.
    /// </summary>
    Task<IReadOnlyList<long>> ExecuteAsync(
        IReadOnlyList<long> inversionRunIds,
        CancellationToken ct = default);
}
