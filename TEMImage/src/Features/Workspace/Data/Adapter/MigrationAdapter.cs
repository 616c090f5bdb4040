/*
 * Implements the workspace's migration port. Database migration, the database path and the
 * breaking-change check are forwarded to the migratable database, and the legacy-format check goes
 * to a separate detector.
 */
using TEMImage.Features.Workspace.Domain.Interfaces;
using TEMImage.Shared.Database.Detection;
using TEMImage.Shared.Database.Interfaces;

namespace TEMImage.Features.Workspace.Data.Adapter;

public class MigrationAdapter : IMigrationPort
{
    private readonly IMigratable _migratable;
    private readonly ILegacyWorkspaceDetector _legacyDetector;

    public MigrationAdapter(IMigratable migratable, ILegacyWorkspaceDetector legacyDetector)
    {
        _migratable = migratable;
        _legacyDetector = legacyDetector;
    }

    public async Task MigrateAsync() => await _migratable.MigrateAsync();

    public string DatabasePath => _migratable.DatabasePath;

    /// <summary>
    /// Both checks take an explicit path instead of using DatabasePath, so callers can test a file
    /// other than the current database.
    /// </summary>
    public async Task<bool> NeedsBreakingChangeAsync(string path)
        => await _migratable.NeedsBreakingChangeAsync(path);

    public async Task<bool> IsLegacyFormatAsync(string path)
        => await _legacyDetector.IsLegacyFormatAsync(path);
}
