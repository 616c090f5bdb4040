/*
 * Publishes the project list to other features as ProjectDto records and pushes a fresh list to
 * subscribers whenever the project repository reports a change. The constructor subscribes to
 * repository changes at once. Each change reloads all projects and calls every registered handler
 * with the same list. Dispose ends the repository subscription and drops all handlers.
 */
using TEMImage.Features.Projects.Domain.UseCases.Interfaces;
using TEMImage.Shared.Contracts.Projects;


namespace TEMImage.Features.Projects.Service;

public sealed class ProjectListProviderService : IProjectListContract, IDisposable
{
    private readonly IGetProjectsUseCase _getProjects;
    private readonly IDisposable _projectChangeSubscription;
    private readonly List<Action<IReadOnlyList<ProjectDto>>> _handlers = new();
    private readonly object _handlersLock = new();
    private int _disposed;

    public ProjectListProviderService(
        IGetProjectsUseCase getProjects,
        ISubscribeToProjectChangesUseCase subscribeToProjectChanges)
    {
        _getProjects = getProjects;
        _projectChangeSubscription = subscribeToProjectChanges.Subscribe(OnProjectRepositoryChanged);
    }

    public async Task<IReadOnlyList<ProjectDto>> GetAllProjectsAsync()
    {
        var projects = await _getProjects.ExecuteAsync();
        return projects.Select(p => new ProjectDto
        {
            Id = p.Id!.Value,
            Name = p.Name,
            IsChecked = p.IsChecked
        }).ToList();
    }

    public IDisposable SubscribeToProjectListChanges(Action<IReadOnlyList<ProjectDto>> handler)
    {
        ArgumentNullException.ThrowIfNull(handler);
        lock (_handlersLock)
        {
            _handlers.Add(handler);
        }
        // Disposing the returned token removes this handler once, and disposing it again does
        // nothing. If the same delegate was added twice, one disposal removes only one copy.
        return new Subscription(this, handler);
    }

    private void OnProjectRepositoryChanged()
    {
        // The task is discarded, so an exception thrown while reloading never reaches the code
        // that raised the change.
        _ = PublishProjectListAsync();
    }

    private async Task PublishProjectListAsync()
    {
        var projects = await GetAllProjectsAsync();
        Action<IReadOnlyList<ProjectDto>>[] handlers;
        lock (_handlersLock)
        {
            // Handlers are copied under the lock and invoked outside it, so a handler can
            // subscribe or unsubscribe without deadlocking or changing the list being iterated.
            handlers = _handlers.ToArray();
        }
        foreach (var handler in handlers)
        {
            handler(projects);
        }
    }

    private void Unsubscribe(Action<IReadOnlyList<ProjectDto>> handler)
    {
        lock (_handlersLock)
        {
            _handlers.Remove(handler);
        }
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 1)
            return;
        _projectChangeSubscription.Dispose();
        lock (_handlersLock)
        {
            _handlers.Clear();
        }
    }

    private sealed class Subscription(
        ProjectListProviderService owner,
        Action<IReadOnlyList<ProjectDto>> handler) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
                return;

            owner.Unsubscribe(handler);
        }
    }
}
