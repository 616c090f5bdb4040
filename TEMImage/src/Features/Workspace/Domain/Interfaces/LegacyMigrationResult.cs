/*
 * Value-type migration outcome: project and file ids, and whether stations were imported.
 */
namespace TEMImage.Features.Workspace.Domain.Interfaces;

public readonly record struct LegacyMigrationResult( long ProjectId, long FileId, bool StationsImported );
