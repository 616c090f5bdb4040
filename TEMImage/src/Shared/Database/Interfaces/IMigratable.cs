using System.Threading;
using System.Threading.Tasks;

namespace TEMImage.Shared.Database.Interfaces;

/// <summary>A database that can be brought to the current schema version.</summary>
public interface IMigratable
{
    string? DatabasePath { get; }
    void Migrate();
    Task MigrateAsync();
    bool NeedsBreakingChange();
    Task<bool> NeedsBreakingChangeAsync(string path, CancellationToken ct = default);
    Task<bool> RequiresMigrationAsync();
}
