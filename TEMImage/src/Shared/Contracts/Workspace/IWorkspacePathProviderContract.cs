/*
 * Holds the current workspace path, which can be set or cleared, and raises PropertyChanged for
 * bindings.
 */
using System.ComponentModel;

namespace TEMImage.Shared.Contracts.Workspace;

public interface IWorkspacePathProviderContract : INotifyPropertyChanged
{
    string? CurrentPath { get; }

    void Set(string path);
    void Clear();
}
