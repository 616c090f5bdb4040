/*
 * Forwards active-project selection and clearing straight to the injected IActiveProjectService,
 * adding no state of its own.
 */
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Shared.Contracts.Projects;

namespace TEMImage.Features.Workspace.Service;

/// <summary>
/// Drives the active-project slot on the Projects owner.
/// </summary>
public sealed class ActiveProjectGatewayClient : IActiveProjectGateway
{
    private readonly IActiveProjectService _authority;

    public ActiveProjectGatewayClient(IActiveProjectService authority)
    {
        _authority = authority;
    }

    public void Select(int projectId)
    {
        // No range or existence check happens here; the ID goes through as given.
        _authority.Select(projectId);
    }

    public void Clear()
    {
        _authority.Clear();
    }
}
