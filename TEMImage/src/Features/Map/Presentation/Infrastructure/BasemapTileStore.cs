/*
 * Serves basemap tiles from a memory cache, a per-source disk folder and an optional legacy
 * folder, and revalidates them over HTTP in the background. GetTileAsync returns cached bytes at
 * once and starts an unawaited refresh; on a miss the caller waits for the download. RefreshAsync
 * keeps one TileState per tile index, so concurrent callers share one pending download and
 * attempts are throttled. Expiry, ETag and Last-Modified are kept beside each tile in a .meta
 * file. Downloads run at most four at a time, must decode as images, are written atomically, and
 * each success triggers a forced refresh of tiles visible in registered layers.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http;
using BruTile;
using BruTile.Cache;
using SkiaSharp;

namespace TEMImage.Features.Map.Presentation.Infrastructure;

internal sealed class BasemapTileStore
{
    /// <summary>
    /// Minimum gap between two download attempts for the same tile; forced refreshes use the
    /// two-second interval below instead.
    /// </summary>
    internal static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan DefaultLifetime = TimeSpan.FromDays(30);
    /// <summary>
    /// Floor for every computed lifetime, so no-cache, no-store or already expired responses still
    /// count as fresh for one hour.
    /// </summary>
    internal static readonly TimeSpan MinimumLifetime = TimeSpan.FromHours(1);
    private static readonly TimeSpan ForcedRetryInterval = TimeSpan.FromSeconds(2);
    private const string TileExtension = "tile";
    private const string FreshnessExtension = "meta";
    private const string LegacyClaimFile = "source.sha256";
    private readonly Func<TileInfo, Uri> _tileUrl;
    private readonly Func<HttpRequestMessage, Task<HttpResponseMessage>> _send;
    private readonly Func<bool> _online;
    private readonly Func<DateTime> _utcNow;
    private readonly string _directory;
    private readonly string? _legacyDirectory;
    /// <summary>
    /// One entry per requested tile index; RefreshVisible prunes it once it holds more than 4,096
    /// entries.
    /// </summary>
    private readonly ConcurrentDictionary<TileIndex, TileState> _states = [];
    private readonly MemoryCache<byte[]> _memory = new(minTiles: 200, maxTiles: 400);
    private readonly SemaphoreSlim _downloads = new(4);
    /// <summary>
    /// Weak references let registered layers be collected; LiveLayers drops dead or disposed ones.
    /// </summary>
    private readonly List<WeakReference<RefreshingTileLayer>> _layers = [];
    internal BruTile.ITileSchema Schema { get; }
    internal string Name { get; }

    internal BasemapTileStore(
        string name,
        BruTile.ITileSchema schema,
        Func<TileInfo, Uri> tileUrl,
        string cacheRoot,
        string identity,
        string? legacyFolderName,
        Func<HttpRequestMessage, Task<HttpResponseMessage>> send,
        Func<bool> online,
        Func<DateTime>? utcNow = null)
    {
        Name = name;
        Schema = schema;
        _tileUrl = tileUrl;
        _send = send;
        _online = online;
        _utcNow = utcNow ?? (() => DateTime.UtcNow);
        // Each source identity gets its own folder under cacheRoot/Sources.
        _directory = Path.Combine(cacheRoot, "Sources", identity);
        if (!string.IsNullOrWhiteSpace(legacyFolderName))
            _legacyDirectory = ClaimLegacyDirectory(Path.Combine(cacheRoot, legacyFolderName), identity);
    }

    internal void Register(RefreshingTileLayer layer)
    {
        lock (_layers) _layers.Add(new WeakReference<RefreshingTileLayer>(layer));
    }

    /// <summary>
    /// On a miss the returned task may still yield null, for example when a failed attempt on this
    /// tile was less than 30 s ago.
    /// </summary>
    internal Task<byte[]?> GetTileAsync(TileInfo tile)
    {
        var bytes = ReadCached(tile.Index);
        if (bytes is not null)
        {
            RefreshAsync(tile);
            return Task.FromResult<byte[]?>(bytes);
        }
        return RefreshAsync(tile, missing: true);
    }

    internal void RefreshVisible(bool force)
    {
        foreach (var tile in LiveLayers()
                     .SelectMany(layer => layer.VisibleTiles)
                     .DistinctBy(tile => tile.Index))
            _ = RefreshAsync(tile, force);
        // Drops the 512 states with the oldest attempt unless a download is pending; a dropped
        // tile loses its throttle time and reloads freshness from disk next time.
        if (_states.Count > 4_096)
        {
            foreach (var entry in _states.OrderBy(entry => entry.Value.AttemptedUtc).Take(512))
            {
                lock (entry.Value)
                {
                    if (entry.Value.Pending is null)
                        _states.TryRemove(entry.Key, out _);
                }
            }
        }
    }

    internal Task<byte[]?> RefreshAsync(TileInfo tile, bool force = false, bool missing = false)
    {
        var state = _states.GetOrAdd(tile.Index, _ => new TileState());
        // Loaded before taking the lock because it reads a file.
        LoadFreshness(tile.Index, state);
        lock (state)
        {
            // Concurrent callers for the same tile share the one pending download.
            if (state.Pending is not null) return state.Pending;
            var now = _utcNow();
            // Fresh tiles are skipped unless missing; with no freshness known the lifted
            // comparison is false, so the download proceeds.
            if (!missing && now < state.Freshness?.FreshUntilUtc) return Task.FromResult<byte[]?>(null);
            // With a last attempt at 12:00:00, a normal call at 12:00:20 returns null and one at
            // 12:00:31 proceeds; a forced call needs only 2 s. A new state's AttemptedUtc is
            // DateTime.MinValue, so its first attempt passes.
            if (now - state.AttemptedUtc < (force ? ForcedRetryInterval : RetryInterval))
                return Task.FromResult<byte[]?>(null);
            state.AttemptedUtc = now;
            // Pending is assigned while the lock is held, and DownloadAsync clears it under the
            // same lock, so the clear cannot run before this assignment.
            state.Pending = Task.Run(() => DownloadAsync(tile, state));
            return state.Pending;
        }
    }

    private async Task<byte[]?> DownloadAsync(TileInfo tile, TileState state)
    {
        await _downloads.WaitAsync().ConfigureAwait(false);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _tileUrl(tile));
            // A conditional request is sent only when a tile file exists; without a stored ETag,
            // "*" asks for 304 if any representation exists.
            if (File.Exists(TilePath(_directory, tile.Index)))
                request.Headers.IfNoneMatch.ParseAdd(state.Freshness?.ETag ?? "*");
            using var response = await _send(request).ConfigureAwait(false);
            // A 304 counts only if cached bytes can still be read; otherwise it falls through and,
            // not being a 2xx code, yields null.
            if (response.StatusCode == System.Net.HttpStatusCode.NotModified && ReadCached(tile.Index) is { } current)
            {
                // Passing the previous freshness keeps ETag and Last-Modified when the 304 omits
                // them.
                StoreFreshness(tile.Index, state, Freshness(response, state.Freshness));
                return current;
            }
            if (!response.IsSuccessStatusCode) return null;
            var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            // Empty or undecodable bodies leave cache and freshness untouched, so the tile is
            // retried after the throttle interval.
            if (bytes.Length == 0 || !IsImage(bytes)) return null;
            WriteCached(tile.Index, bytes);
            _memory.Add(tile.Index, bytes);
            StoreFreshness(tile.Index, state, Freshness(response, null));
            // The forced refresh retries stale or unknown visible tiles after only 2 s; tiles
            // still fresh return early.
            _ = Task.Run(() => RefreshVisible(true));
            return bytes;
        }
        catch when (!_online()) { return null; }
        finally { lock (state) state.Pending = null; _downloads.Release(); }
    }

    /// <summary>
    /// No-cache or no-store gives zero; max-age 600 with Age 100 gives 500 s; Expires two days
    /// after Date gives two days; with none, 30 days. Below one hour is raised to one hour, so the
    /// first two become now plus 1 h.
    /// </summary>
    private TileFreshness Freshness(HttpResponseMessage response, TileFreshness? previous)
    {
        var now = _utcNow();
        var etag = response.Headers.ETag?.ToString() ?? previous?.ETag;
        var lastModified = response.Content.Headers.LastModified ?? previous?.LastModified;
        var cacheControl = response.Headers.CacheControl;
        var lifetime = cacheControl?.NoCache == true || cacheControl?.NoStore == true
            ? TimeSpan.Zero
            : cacheControl?.MaxAge is { } maxAge
                ? maxAge - (response.Headers.Age ?? TimeSpan.Zero)
                : response.Content.Headers.Expires is { } expires
                    ? expires - (response.Headers.Date ?? new DateTimeOffset(now))
                    : DefaultLifetime;
        return new TileFreshness(now + (lifetime > MinimumLifetime ? lifetime : MinimumLifetime), etag, lastModified);
    }

    /// <summary>
    /// Reads the .meta file once per state; if two threads race, the first to take the lock wins.
    /// </summary>
    private void LoadFreshness(TileIndex index, TileState state)
    {
        if (Volatile.Read(ref state.FreshnessLoaded)) return;
        var loaded = ReadFreshness(FreshnessPath(TilePath(_directory, index)));
        lock (state)
        {
            if (!state.FreshnessLoaded)
            {
                state.Freshness = loaded;
                state.FreshnessLoaded = true;
            }
        }
    }

    private void StoreFreshness(TileIndex index, TileState state, TileFreshness freshness)
    {
        lock (state)
        {
            state.Freshness = freshness;
            state.FreshnessLoaded = true;
        }
        // Three lines in this order, which ReadFreshness expects: round-trip expiry, ETag or
        // empty, Last-Modified in RFC 1123 form or empty.
        WriteAtomically(FreshnessPath(TilePath(_directory, index)), path =>
            File.WriteAllLines(path,
            [
                freshness.FreshUntilUtc.ToString("O", CultureInfo.InvariantCulture),
                freshness.ETag ?? string.Empty,
                freshness.LastModified?.ToString("R", CultureInfo.InvariantCulture) ?? string.Empty,
            ]));
    }

    /// <summary>
    /// Null when the file is missing, unreadable, shorter than three lines or has an unparsable
    /// expiry; an empty ETag or unparsable Last-Modified become null fields.
    /// </summary>
    private static TileFreshness? ReadFreshness(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var lines = File.ReadAllLines(path);
            return lines.Length >= 3
                && DateTime.TryParse(lines[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var until)
                    ? new TileFreshness(until, string.IsNullOrEmpty(lines[1]) ? null : lines[1],
                        DateTimeOffset.TryParse(lines[2], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var modified)
                            ? modified : null)
                    : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private sealed record TileFreshness(DateTime FreshUntilUtc, string? ETag, DateTimeOffset? LastModified);
    /// <summary>
    /// Per-tile state; Pending, AttemptedUtc and the freshness fields are changed under a lock on
    /// the instance itself.
    /// </summary>
    private sealed class TileState
    {
        public Task<byte[]?>? Pending;
        public DateTime AttemptedUtc;
        public bool FreshnessLoaded;
        public TileFreshness? Freshness;
    }

    /// <summary>
    /// Accepts bytes only if SkiaSharp finds a codec and fully decodes a bitmap.
    /// </summary>
    private static bool IsImage(byte[] bytes)
    {
        using var stream = new SKMemoryStream(bytes);
        using var codec = SKCodec.Create(stream);
        if (codec is null) return false;
        using var bitmap = SKBitmap.Decode(codec);
        return bitmap is not null;
    }

    private List<RefreshingTileLayer> LiveLayers()
    {
        lock (_layers)
        {
            // Returns a snapshot so callers iterate outside the lock.
            _layers.RemoveAll(reference => !reference.TryGetTarget(out var layer) || layer.IsDisposed);
            return [.. _layers.Select(reference => reference.TryGetTarget(out var layer) ? layer : null).OfType<RefreshingTileLayer>()];
        }
    }

    /// <summary>
    /// The first store to create the claim file writes its identity; CreateNew throws IOException
    /// if the file exists, and the folder is used only when the stored identity matches this one.
    /// </summary>
    private static string? ClaimLegacyDirectory(string legacy, string identity)
    {
        try
        {
            if (!Directory.Exists(legacy)) return null;
            var claim = Path.Combine(legacy, LegacyClaimFile);
            try
            {
                using var stream = new FileStream(claim, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                using var writer = new StreamWriter(stream);
                writer.Write(identity);
            }
            catch (IOException) { }
            return File.ReadAllText(claim) == identity ? legacy : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Level 3, column 5, row 2 maps to directory/3/5/2.tile, and its freshness file to
    /// directory/3/5/2.meta.
    /// </summary>
    private static string TilePath(string directory, TileIndex index)
        => Path.Combine(directory, index.Level.ToString(CultureInfo.InvariantCulture),
            index.Col.ToString(CultureInfo.InvariantCulture), index.Row.ToString(CultureInfo.InvariantCulture) + "." + TileExtension);
    private static string FreshnessPath(string tilePath)
        => Path.ChangeExtension(tilePath, FreshnessExtension);

    /// <summary>
    /// Lookup order is memory, this source's folder, then the legacy folder; a legacy hit is copied
    /// into this source's folder, and any hit goes into memory.
    /// </summary>
    private byte[]? ReadCached(TileIndex index)
    {
        if (_memory.Find(index) is { } bytes) return bytes;
        bytes = ReadFile(TilePath(_directory, index));
        if (bytes is null && _legacyDirectory is not null)
        {
            bytes = ReadFile(TilePath(_legacyDirectory, index));
            if (bytes is not null) WriteCached(index, bytes);
        }
        if (bytes is not null) _memory.Add(index, bytes);
        return bytes;
    }

    private static byte[]? ReadFile(string path)
    {
        try
        {
            // Sharing ReadWrite and Delete lets other handles write or replace the file while it
            // is open here; an empty file counts as no tile.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length == 0) return null;
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private void WriteCached(TileIndex index, byte[] bytes)
    {
        WriteAtomically(TilePath(_directory, index), path => File.WriteAllBytes(path, bytes));
    }

    /// <summary>
    /// Writes a uniquely named temp file beside the target and moves it over the target only once
    /// fully written; IO and access errors are ignored and any leftover temp file is deleted.
    /// </summary>
    private static void WriteAtomically(string target, Action<string> write)
    {
        var temp = $"{target}.{Guid.NewGuid():N}.tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            write(temp);
            File.Move(temp, target, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { try { File.Delete(temp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } }
    }
}
