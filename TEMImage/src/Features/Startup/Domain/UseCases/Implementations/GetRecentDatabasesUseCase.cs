/*
 * Returns the recent workspace list straight from the startup workspace as a read-only list, with
 * no filtering, sorting or existence checks applied here.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class GetRecentDatabasesUseCase : IGetRecentDatabasesUseCase
{
    private readonly IStartupWorkspace _workspace;

    public GetRecentDatabasesUseCase(IStartupWorkspace workspace)
    {
        _workspace = workspace;
    }

    public IReadOnlyList<string> Execute()
    {
        return _workspace.GetRecentWorkspaces();
    }
}
