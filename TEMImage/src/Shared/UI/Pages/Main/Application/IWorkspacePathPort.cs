using System.ComponentModel;

namespace TEMImage.Shared.UI.Pages.Main.Application;

/// <summary>The current workspace path as the shared services see it.</summary>
public interface IWorkspacePathPort : INotifyPropertyChanged
{
    string? CurrentPath { get; }
    void Set(string path);
    void Clear();
}
