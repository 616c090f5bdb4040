using TEMImage.Features.Workspace.Domain.Entities.Legacy;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.Workspace.Domain.Interfaces;

/// <summary>
/// Writes legacy migration data into a new SQLite target without using the normal workspace UTM calculations.
/// </summary>
public interface ILegacyMigrationRepository
{
    /// <summary>
    /// Connects to the target SQLite database and ensures migration infrastructure.
    /// </summary>
    /// <param name="targetPath">Target SQLite path.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task<Error> ConnectAsync(string targetPath, CancellationToken ct = default);

    /// <summary>
    /// Writes legacy workspace data to the current target connection.
    /// </summary>
    /// <param name="legacy">Data read from the legacy SQL Server backup.</param>
    /// <param name="instrumentType">Instrument type to assign to the target project.</param>
    /// <param name="targetPath">Target SQLite path.</param>
    /// <param name="source">Thread-safe caller identity for audit/filter ownership.</param>
    /// <param name="progress">Optional progress callback.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task<LegacyMigrationResult> InsertLegacyWorkspaceAsync(LegacyWorkspaceData legacy,
        InstrumentType instrumentType, string targetPath, string source,
        IProgress<(double progress, string message)>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Starts a SQLite transaction that can be committed or rolled back by the caller.
    /// </summary>
    /// <param name="source">Caller identity for migration transaction ownership.</param>
    /// <param name="ct">A token that can be used to cancel the operation.</param>
    Task<ITransaction> StartTransactionAsync(string source, CancellationToken ct = default);
}
