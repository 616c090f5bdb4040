/*
 * Persists each credential as one JSON file under a fixed directory, where a caller-chosen
 * relative name becomes a path. GetPath resolves that path and refuses names that escape the
 * directory. LoadAsync reads and deserializes a file, reporting a missing file as null.
 * CreateIfAbsentAsync builds on LoadAsync: it returns any stored value, otherwise it writes a
 * private temporary file and moves it into place without overwriting. When another writer
 * publishes first, it returns that writer's value, so all callers end up sharing one stored
 * credential.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace MITEVEX.Core.Utilities.Credentials;

/// <summary>
/// Stores credentials as JSON objects under a contained relative name. The store never decides what
/// a name means; callers should choose their own opaque key.
/// </summary>
public sealed class FilePrivateKeyStore : IPrivateKeyStore {
    /// <summary>
    /// Made absolute once here so that the prefix check in GetPath compares two absolute paths.
    /// </summary>
    private readonly string _directory;

    public FilePrivateKeyStore(string directory) {
        _directory = Path.GetFullPath(directory);
    }

    public async Task<T?> LoadAsync<T>(string name, CancellationToken cancellationToken = default)
        where T : class {
        var path = GetPath(name);

        try {
            await using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 4096,
                    FileOptions.Asynchronous);
            // A file holding JSON null deserializes to null and is reported as
            // InvalidDataException rather than as absent.
            var credential = await JsonSerializer.DeserializeAsync<T>(stream,
                cancellationToken: cancellationToken);
            return credential
                ?? throw new InvalidDataException("The saved private-key credential is empty.");
        } catch (FileNotFoundException) {
            return null;
        } catch (DirectoryNotFoundException) {
            return null;
        } catch (JsonException) {
            // The unreadable file is not deleted here, so CreateIfAbsentAsync will keep failing on
            // it instead of replacing it.
            throw new InvalidDataException(
                "The saved private-key credential is invalid JSON. It has been retained for recovery.");
        }
    }

    /// <summary>
    /// Returns the caller's credential only when this call published it; otherwise it returns the
    /// already stored or concurrently stored instance.
    /// </summary>
    public async Task<T> CreateIfAbsentAsync<T>(string name, T credential,
        CancellationToken cancellationToken = default) where T : class {
        ArgumentNullException.ThrowIfNull(credential);

        var existing = await LoadAsync<T>(name, cancellationToken);
        if (existing != null) {
            return existing;
        }

        // Write to a unique same-directory file, flush it, then publish with a non-overwriting move.
        var path = GetPath(name);
        // Also creates any subdirectories implied by a nested name such as "a/b".
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The random suffix gives each call its own temporary file, and CreateNew fails rather
        // than reusing an existing one.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            var options = new FileStreamOptions {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.Asynchronous,
            };
            // Owner-only read/write is set at creation, so the credential is never readable by
            // others even briefly.
            if (!OperatingSystem.IsWindows()) {
                options.UnixCreateMode =
                    UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            await using (var stream = new FileStream(temporaryPath, options)) {
                await JsonSerializer.SerializeAsync(stream, credential,
                    cancellationToken: cancellationToken);
                await stream.FlushAsync(cancellationToken);
                // Forces the bytes to disk before the move makes the file visible under its final
                // name.
                stream.Flush(flushToDisk: true);
            }

            cancellationToken.ThrowIfCancellationRequested();
            try {
                // Without an overwrite flag the move throws when the target exists; the filter
                // catches only that case, and other IO errors propagate.
                File.Move(temporaryPath, path);
            } catch (IOException) when (File.Exists(path)) {
                // Another initializer may have won the narrow race after the initial check.
                var winner = await LoadAsync<T>(name, cancellationToken);
                return winner
                    ?? throw new IOException(
                        "The concurrently created private-key credential could not be loaded.");
            }

            return credential;
        } finally {
            // Removes the temporary file after failure or cancellation; after a successful move it
            // no longer exists.
            if (File.Exists(temporaryPath)) {
                File.Delete(temporaryPath);
            }
        }
    }

    private string GetPath(string name) {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (Path.IsPathRooted(name)) {
            throw new ArgumentException(
                "Use a relative private-key credential name.",
                nameof(name));
        }

        // Example: with directory /data/keys, the name "../keys2/a" resolves to /data/keys2/a and
        // is rejected below.
        var path = Path.GetFullPath(Path.Combine(_directory, name));
        // The trailing separator stops a sibling such as /data/keys2 from passing as a prefix of
        // /data/keys.
        var root = Path.EndsInDirectorySeparator(_directory)
            ? _directory
            : _directory + Path.DirectorySeparatorChar;
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!path.StartsWith(root, comparison)) {
            throw new ArgumentException(
                "The private-key credential name must stay within its store.",
                nameof(name));
        }

        return path;
    }
}
