namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Holds the project that is currently active.
/// </summary>
public interface IActiveProject
{
    /// <summary>Currently selected project id, or <c>-1</c> when no project is active.</summary>
    int CurrentProjectId { get; }

    /// <summary>
    /// Monotonically increasing counter bumped by every <see cref="Select"/>, even when the
    /// project id is unchanged. Lets subscribers detect re-load actions.
    /// </summary>
    long CurrentGeneration { get; }

    /// <summary>
    /// Always bumps the generation, even when re-selecting the same id.
    /// </summary>
    void Select(int projectId);
    /// <summary>
    /// Leaves the current project id at -1.
    /// </summary>
    void Clear();
}
