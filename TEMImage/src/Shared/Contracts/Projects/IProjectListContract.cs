/*
 * Lists all projects and hands out disposable subscriptions that receive the updated project list.
 */
namespace TEMImage.Shared.Contracts.Projects;

public interface IProjectListContract
{
    Task<IReadOnlyList<ProjectDto>> GetAllProjectsAsync();
    IDisposable SubscribeToProjectListChanges(Action<IReadOnlyList<ProjectDto>> handler);
}
