using System.ComponentModel;

namespace TEMImage.Features.Projects.Domain.Interfaces;

/// <summary>
/// Port that exposes the active workspace folder path to the Projects feature
/// without coupling it to the Workspace feature.
/// </summary>
public interface IWorkspacePathPort : INotifyPropertyChanged
{
    /// <summary>Absolute path of the current workspace, or null if no workspace is open.</summary>
    string? CurrentPath { get; }

    /// <summary>
    /// Set and Clear change CurrentPath, which raises PropertyChanged.
    /// </summary>
    void Set(string path);
    void Clear();
}
