/*
 * Forwards migration requests and workspace-format checks to the migration port without adding
 * logic of its own.
 */
using System.Threading.Tasks;
using TEMImage.Features.Workspace.Domain.Interfaces;

namespace TEMImage.Features.Workspace.Domain.UseCases.Implementations;

public class MigrateWorkspaceUseCase : IMigrateWorkspaceUseCase
{
    private readonly IMigrationPort _migrationPort;
    private readonly IOpenWorkspaceUseCase _openWorkspaceUseCase;

    public MigrateWorkspaceUseCase(
        IMigrationPort migrationPort,
        IOpenWorkspaceUseCase openWorkspaceUseCase)
    {
        _migrationPort = migrationPort;
        _openWorkspaceUseCase = openWorkspaceUseCase;
    }

    /// <summary>
    /// No path is passed, so the port alone decides which workspace is migrated in place.
    /// </summary>
    public async Task MigrateInPlace()
    {
        await _migrationPort.MigrateAsync();
    }

    public async Task<bool> NeedsBreakingChangeAsync(string path)
    {
        return await _migrationPort.NeedsBreakingChangeAsync(path);
    }

    public async Task<bool> IsLegacyFormatAsync(string path)
    {
        return await _migrationPort.IsLegacyFormatAsync(path);
    }
}
