/*
 * Holds the current workspace path, writable only through Set and Clear, and raises
 * PropertyChanged for CurrentPath when the value changes.
 */
using System.ComponentModel;
using TEMImage.Shared.Contracts.Workspace;

namespace TEMImage.Features.Workspace.Service;

public sealed class CurrentWorkspaceService : IWorkspacePathProviderContract, INotifyPropertyChanged
{
    private string? _currentPath;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? CurrentPath
    {
        get => _currentPath;
        private set
        {
            // Setting the same path again, or clearing when already null, raises no event.
            if (_currentPath == value) return;
            _currentPath = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurrentPath)));
        }
    }

    public void Set(string path)
    {
        CurrentPath = path;
    }

    public void Clear()
    {
        CurrentPath = null;
    }
}
