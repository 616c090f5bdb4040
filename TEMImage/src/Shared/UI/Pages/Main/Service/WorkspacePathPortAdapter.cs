using System.ComponentModel;
using TEMImage.Shared.Contracts.Workspace;
using TEMImage.Shared.UI.Pages.Main.Application;

namespace TEMImage.Shared.UI.Pages.Main.Service;

/// <summary>
/// Thin adapter that exposes the shared workspace path provider as an
/// <see cref="IWorkspacePathPort"/>. Contains no logic of its own.
/// </summary>
public sealed class WorkspacePathPortAdapter : IWorkspacePathPort
{
    /// <summary>
    /// All members pass straight through to this provider.
    /// </summary>
    private readonly IWorkspacePathProviderContract _provider;

    public WorkspacePathPortAdapter(IWorkspacePathProviderContract provider)
    {
        _provider = provider;
        // Events are re-raised with this adapter as sender, so subscribers see the port and not
        // the provider.
        _provider.PropertyChanged += (_, e) => PropertyChanged?.Invoke(this, e);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string? CurrentPath => _provider.CurrentPath;

    public void Set(string path) => _provider.Set(path);

    public void Clear() => _provider.Clear();
}
