/*
 * Persists the top-down order of projects, lines, model nodes, grid sets, profiles and basemap
 * entries through the list order repository, and loads basemap order back. Each save goes through
 * one wrapper that runs the repository call and logs any failure as a warning instead of throwing.
 * OperationCanceledException is not caught and still reaches the caller. Loading is not wrapped,
 * so its errors reach the caller.
 */
using Microsoft.Extensions.Logging;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Features.Projects.Domain.ValueObjects;

namespace TEMImage.Features.Projects.Domain.UseCases.Implementations
{
    public class ReorderListItemsUseCase : IReorderListItemsUseCase
    {
        private readonly IListOrderRepository _repository;
        private readonly ILogger<ReorderListItemsUseCase> _logger;

        public ReorderListItemsUseCase(IListOrderRepository repository, ILogger<ReorderListItemsUseCase> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        public Task SaveProjectOrderAsync(IReadOnlyList<int> projectIdsTopDown, CancellationToken ct)
            => SaveAsync(() => _repository.SaveProjectOrderAsync(projectIdsTopDown, ct), "project");

        public Task SaveLineOrderAsync(long projectId, IReadOnlyList<long> lineIdsTopDown, CancellationToken ct)
            => SaveAsync(() => _repository.SaveLineOrderAsync(projectId, lineIdsTopDown, ct), "line");

        public Task SaveModelNodeOrderAsync(IReadOnlyList<long> inversionRunIdsTopDown, CancellationToken ct)
            => SaveAsync(() => _repository.SaveModelNodeOrderAsync(inversionRunIdsTopDown, ct), "model node");

        public Task SaveGridSetOrderAsync(long inversionRunId, IReadOnlyList<long> gridSetIdsTopDown, CancellationToken ct)
            => SaveAsync(() => _repository.SaveGridSetOrderAsync(inversionRunId, gridSetIdsTopDown, ct), "grid set");

        public Task SaveProfileOrderAsync(IReadOnlyList<long> profileIdsTopDown, CancellationToken ct)
            => SaveAsync(() => _repository.SaveProfileOrderAsync(profileIdsTopDown, ct), "profile");

        public Task SaveBasemapOrderAsync(IReadOnlyList<BasemapOrderEntry> entries, CancellationToken ct)
            => SaveAsync(() => _repository.SaveBasemapOrderAsync(entries, ct), "basemap");

        public Task<IReadOnlyList<BasemapOrderEntry>> LoadBasemapOrderAsync(CancellationToken ct) => _repository.LoadBasemapOrderAsync(ct);

        /// <summary>
        /// orderedList only names the list in the warning, so "grid set" gives "Failed to save the
        /// grid set order".
        /// </summary>
        private async Task SaveAsync(Func<Task> save, string orderedList)
        {
            try
            {
                // The repository call is deferred in a lambda so it runs inside this try. A
                // synchronous throw from the repository method is then logged like a faulted task
                // instead of escaping the public method.
                await save();
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Failed to save the {OrderedList} order", orderedList);
            }
        }
    }
}
