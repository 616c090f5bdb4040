namespace TEMImage.Shared.Interfaces;

/// <summary>Told the database path whenever the database connects, so the current workspace follows it.</summary>
public interface IWorkspacePathUpdater
{
    void UpdateWorkspacePath(string path);
}
