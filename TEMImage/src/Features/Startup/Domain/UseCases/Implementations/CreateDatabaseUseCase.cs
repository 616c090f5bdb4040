/*
 * Creates a new workspace by handing the whole job to the startup workspace and returning its
 * boolean, which covers both creation and the import prompt, unchanged.
 */
using TEMImage.Features.Startup.Domain.Interfaces;
using TEMImage.Features.Startup.Domain.UseCases.Interfaces;

namespace TEMImage.Features.Startup.Domain.UseCases.Implementations;

public sealed class CreateDatabaseUseCase : ICreateDatabaseUseCase
{
    private readonly IStartupWorkspace _workspace;

    public CreateDatabaseUseCase(IStartupWorkspace workspace)
    {
        _workspace = workspace;
    }

    public Task<bool> ExecuteAsync(CancellationToken ct = default)
    {
        return _workspace.CreateWorkspaceAndPromptImportAsync(ct);
    }
}
