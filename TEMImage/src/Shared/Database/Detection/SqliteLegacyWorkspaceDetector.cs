using System.Data.SQLite;
using Microsoft.Extensions.Logging;
using TEMImage.Shared.Database.Types;

namespace TEMImage.Shared.Database.Detection;

/// <summary>
/// MatchedLegacyTables holds table names spelled as they appear in the file; it is non-empty only
/// when the file has tables and no version.
/// </summary>
public sealed record LegacyWorkspaceDetection(
    WorkspaceFormat Format,
    DatabaseVersion Version,
    IReadOnlyCollection<string> MatchedLegacyTables)
{
    /// <summary>
    /// One shared instance, returned for every missing, blank or failing path.
    /// </summary>
    public static LegacyWorkspaceDetection Unreadable { get; } =
        new(WorkspaceFormat.Unknown, new DatabaseVersion(0, 0), Array.Empty<string>());

    public bool IsLegacy => Format == WorkspaceFormat.Legacy;
}

public sealed class SqliteLegacyWorkspaceDetector : ILegacyWorkspaceDetector
{
    /// <summary>
    /// A file needs at least this many signature tables to count as Legacy. For example,
    /// RawStackData, SurveyLines and rxtxspecs (matched case-insensitively) make three, so the file
    /// is Legacy; with only two it is Current.
    /// </summary>
    private const int MinimumSignatureMatches = 3;

    /// <summary>
    /// Tables that, in combination, identify a legacy (pre-curated-schema) workspace.
    /// </summary>
    public static readonly IReadOnlySet<string> LegacySignatureTables =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RawStackData",
            "StationStackData",
            "SurveyLines",
            "InversionModel",
            "ProjectMetadata",
            "RxTxSpecs",
            "ProfilesJson",
            "UserSettingsJson"
        };

    private readonly ILogger<SqliteLegacyWorkspaceDetector>? _logger;

    public SqliteLegacyWorkspaceDetector(ILogger<SqliteLegacyWorkspaceDetector>? logger = null)
    {
        _logger = logger;
    }

    public async Task<bool> IsLegacyFormatAsync(string path, CancellationToken ct = default)
    {
        return (await DetectAsync(path, ct)).IsLegacy;
    }

    public async Task<LegacyWorkspaceDetection> DetectAsync(string path, CancellationToken ct = default)
    {
        // A blank or missing path returns Unreadable without ever opening a connection.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return LegacyWorkspaceDetection.Unreadable;
        }

        try
        {
            // Read Only=True keeps the inspection from writing to the file.
            await using var conn = new SQLiteConnection($"Data Source={path};Version=3;Read Only=True;");
            await conn.OpenAsync(ct);

            var version = await ReadUserVersionAsync(conn, ct);
            // Any version other than DatabaseVersion(0, 0) marks the file as Current without
            // looking at its tables.
            if (version != new DatabaseVersion(0, 0))
            {
                return new LegacyWorkspaceDetection(WorkspaceFormat.Current, version, Array.Empty<string>());
            }

            var tables = await ReadTableNamesAsync(conn, ct);
            if (tables.Count == 0)
            {
                // Freshly created (or schema-less) file: a brand-new empty file isn't a legacy
                // workspace, and the caller must not refuse to open it.
                return new LegacyWorkspaceDetection(WorkspaceFormat.Empty, version, Array.Empty<string>());
            }

            // Names are checked against the case-insensitive signature set, but the matches keep
            // the file's own spelling.
            var matches = tables.Where(LegacySignatureTables.Contains).ToArray();
            var format = matches.Length >= MinimumSignatureMatches
                ? WorkspaceFormat.Legacy
                : WorkspaceFormat.Current;

            _logger?.LogDebug(
                "Workspace {FilePath} has no schema version; detected as {Format} from {MatchCount} of {TableCount} tables matching the legacy signature",
                path, format, matches.Length, tables.Count);

            return new LegacyWorkspaceDetection(format, version, matches);
        }
        catch (Exception ex)
        {
            // Every exception, including an OperationCanceledException from ct, is logged and
            // turned into Unreadable, so callers never see a throw from this method.
            _logger?.LogWarning(ex, "Failed to inspect workspace format for {Path}", path);
            return LegacyWorkspaceDetection.Unreadable;
        }
    }

    private static async Task<DatabaseVersion> ReadUserVersionAsync(SQLiteConnection conn, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "PRAGMA user_version";
        return new DatabaseVersion((long?)await cmd.ExecuteScalarAsync(ct) ?? 0);
    }

    private static async Task<IReadOnlyList<string>> ReadTableNamesAsync(SQLiteConnection conn, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        // Filters out SQLite's own sqlite_-prefixed tables so they don't count toward the Empty or
        // Legacy decision.
        cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite_%'";

        var names = new List<string>();
        await using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            names.Add(reader.GetString(0));
        }

        return names;
    }
}
