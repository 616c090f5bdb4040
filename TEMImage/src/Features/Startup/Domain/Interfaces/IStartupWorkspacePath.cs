namespace TEMImage.Features.Startup.Domain.Interfaces;

/// <summary>
/// Provides access to the current workspace path for startup decisions.
/// </summary>
public interface IStartupWorkspacePath
{
    /// <summary>
    /// Gets the current workspace path, or empty when none is set.
    /// </summary>
    public string CurrentPath { get; }
}
