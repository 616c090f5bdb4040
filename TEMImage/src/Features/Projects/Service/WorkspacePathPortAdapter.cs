using System.ComponentModel;
using TEMImage.Features.Projects.Domain.Interfaces;
using TEMImage.Shared.Contracts.Workspace;

namespace TEMImage.Features.Projects.Service;

/// <summary>
/// Bridges <see cref="IWorkspacePathProviderContract"/> (from Shared/Contracts) to
/// Projects.Domain.Interfaces.<see cref="IWorkspacePathPort"/>. Keeps the Projects
/// feature independent of Application/Infrastructure internals for workspace-path
/// observation.
/// </summary>
public sealed class WorkspacePathPortAdapter : IWorkspacePathPort, TEMImage.Features.Workspace.Domain.Interfaces.IWorkspacePathPort
{
    /// <summary>
    /// Path state lives only in the provider; this adapter caches nothing, so reads always see the
    /// current value.
    /// </summary>
    private readonly IWorkspacePathProviderContract _provider;

    /// <summary>
    /// Initializes a new instance of the <see cref="WorkspacePathPortAdapter"/> class and
    /// subscribes to the upstream provider's <c>PropertyChanged</c> event.
    /// </summary>
    /// <param name="provider">
    /// The feature-agnostic workspace path provider contract.
    /// </param>
    public WorkspacePathPortAdapter(IWorkspacePathProviderContract provider)
    {
        _provider = provider;
        // Never unsubscribed, so the provider keeps this adapter alive for its own lifetime.
        _provider.PropertyChanged += OnProviderPropertyChanged;
    }

    /// <inheritdoc />
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <inheritdoc />
    public string? CurrentPath => _provider.CurrentPath;

    /// <inheritdoc />
    public void Set(string? path) => _provider.Set(path);

    /// <inheritdoc />
    public void Clear() => _provider.Clear();

    /// <summary>
    /// Re-raised with this adapter as sender while the event args are passed on unchanged, so
    /// listeners bound to the port still see the original property name.
    /// </summary>
    private void OnProviderPropertyChanged(object? sender, PropertyChangedEventArgs e) =>
        PropertyChanged?.Invoke(this, e);
}
