using System.Collections.ObjectModel;
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Features.Workspace.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.Workspace;

namespace TEMImage.Features.Workspace.Service;

/// <summary>
/// Recently used workspaces, most recent first, with the last project, map view and line per
/// workspace. Every change is written to the workspace settings at once.
/// </summary>
public sealed class RecentWorkspacesManager : IWorkspaceHistory, IDatabaseViewportStore, ILastViewedLineStore
{
    private readonly ISetting<WorkspaceSettings> _settings;

    public RecentWorkspacesManager(ISetting<WorkspaceSettings> settings)
    {
        _settings = settings;
        // The list is copied from the settings once. Later changes made to the settings elsewhere
        // do not show here.
        RecentWorkspacePaths = new ObservableCollection<string>(settings.Value.RecentWorkspaces);
    }

    public ObservableCollection<string> RecentWorkspacePaths { get; }

    /// <summary>A path already in the list moves to the top.</summary>
    public void Add(string path)
    {
        // Removing first keeps each path in the list once. Removing an absent path does nothing.
        RecentWorkspacePaths.Remove(path);
        RecentWorkspacePaths.Insert(0, path);
        SaveRecent();
    }

    public void Remove(string path)
    {
        if (RecentWorkspacePaths.Remove(path))
            SaveRecent();
    }

    /// <summary>The new path takes the old one's place; a missing old path adds the new one on top.</summary>
    public void Replace(string oldPath, string newPath)
    {
        int index = RecentWorkspacePaths.IndexOf(oldPath);
        if (index < 0)
        {
            Add(newPath);
            return;
        }
        // Removing newPath first keeps it from appearing twice. That removal can shorten the list
        // past index, and the clamp keeps the write in range: [a, b] with Replace(b, a) writes
        // slot 0 and leaves [a].
        RecentWorkspacePaths.Remove(newPath);
        RecentWorkspacePaths[Math.Min(index, RecentWorkspacePaths.Count - 1)] = newPath;
        SaveRecent();
    }

    public void Clear()
    {
        RecentWorkspacePaths.Clear();
        SaveRecent();
    }

    /// <summary>
    /// A copy, so callers never hold the live collection.
    /// </summary>
    public IReadOnlyList<string> GetAll() => RecentWorkspacePaths.ToList();

    public void SetLastWorkspacePath(string path)
        => _settings.Modify(s =>
        {
            s.LastWorkspacePath = path;
            return s;
        });

    public void SetLastProject(string databasePath, int projectId)
        => _settings.Modify(s =>
        {
            // Keyed by database path. A later call overwrites the earlier project.
            s.LastProjectIdByDatabase[databasePath] = projectId;
            return s;
        });

    public int? GetLastProject(string databasePath)
        => _settings.Value.LastProjectIdByDatabase.TryGetValue(databasePath, out var projectId) ? projectId : null;

    public void SetLastViewport(string databaseKey, double centerLon, double centerLat, double resolution, bool hadData = true)
        => _settings.Modify(s =>
        {
            s.LastViewportByDatabase[databaseKey] = new MapViewportRecord
            {
                CenterLon = centerLon,
                CenterLat = centerLat,
                Resolution = resolution,
                HadData = hadData
            };
            return s;
        });

    public (double CenterLon, double CenterLat, double Resolution, bool HadData)? GetLastViewport(string databaseKey)
        => _settings.Value.LastViewportByDatabase.TryGetValue(databaseKey, out var view)
            ? (view.CenterLon, view.CenterLat, view.Resolution, view.HadData)
            : null;

    public void SetLastLine(string databaseKey, int projectId, int lineNumber)
        => _settings.Modify(s =>
        {
            // The per-database map is created on the first line stored for that database.
            if (!s.LastLineByDatabaseAndProject.TryGetValue(databaseKey, out var lines))
                s.LastLineByDatabaseAndProject[databaseKey] = lines = [];
            lines[projectId] = lineNumber;
            return s;
        });

    public int? GetLastLine(string databaseKey, int projectId)
        => _settings.Value.LastLineByDatabaseAndProject.TryGetValue(databaseKey, out var lines)
           && lines.TryGetValue(projectId, out var lineNumber)
            ? lineNumber
            : null;

    private void SaveRecent()
    {
        // The snapshot is taken outside Modify, so the settings store a plain list, not the live
        // collection.
        var recent = RecentWorkspacePaths.ToList();
        _settings.Modify(s =>
        {
            s.RecentWorkspaces = recent;
            return s;
        });
    }
}
