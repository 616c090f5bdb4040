/*
 * Stores chart layouts, settings, study, drawing and chart templates, and per-chart drawing state
 * in one JSON document on disk, and answers persistence operations against it. ExecuteAsync is the
 * single entry point. It takes a semaphore, lazily loads the document (the primary file, else the
 * backup, else an empty one), and dispatches the operation to a handler that reads or mutates the
 * in-memory copy. Handlers that change the copy call SaveDocumentAsync, which writes a temporary
 * file, copies the last good primary to the backup, then moves the temporary file over the
 * primary. Payload fields are read through strict helpers that throw InvalidDataException on
 * missing or mistyped values.
 */
using System.Text.Json;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.ViewModels.Services;

/// <summary>
/// All state lives in one cached document guarded by _gate. Every handler is private and reached
/// only through ExecuteAsync, so handlers can assume the gate is held.
/// </summary>
public sealed class TradingViewLocalPersistenceService : ITradingViewPersistenceService
{
    /// <summary>
    /// TryLoadDocumentAsync treats a file with any other SchemaVersion as unreadable, so loading
    /// falls through to the backup and then to an empty document.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;
    internal const string StorageFileName = "Storage.json";
    internal const string BackupFileName = "Storage.json.backup";

    /// <summary>
    /// Shared by load and save so property names round-trip in camelCase; indented output keeps the
    /// stored file readable.
    /// </summary>
    private static readonly JsonSerializerOptions StorageJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    private readonly string _storageFolder;
    private readonly ILogger? _logger;
    /// <summary>
    /// Single-permit semaphore that serializes every ExecuteAsync call, because all handlers read
    /// and mutate the shared _document and write the same files.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Loaded on first use and then kept for the life of the instance; the files are never re-read,
    /// so later edits made to them on disk are not seen.
    /// </summary>
    private TradingViewStorageDocument? _document;
    /// <summary>
    /// Set once the primary file is known to hold a loadable document, either because it was read
    /// or because this instance wrote it; SaveDocumentAsync relies on it to avoid copying an
    /// unreadable primary over a good backup.
    /// </summary>
    private bool _primaryIsUsable;

    /// <summary>
    /// Resolves the storage folder through the file path service and delegates to the folder-based
    /// constructor.
    /// </summary>
    public TradingViewLocalPersistenceService(IFilePathService filePathService, ILogger? logger)
        : this(filePathService.GetTradingViewStorageFolder(), logger)
    {
    }

    internal TradingViewLocalPersistenceService(string storageFolder, ILogger? logger = null)
    {
        // Rejects a null, empty or whitespace folder up front, since every file path is built by
        // combining it with the file names.
        ArgumentException.ThrowIfNullOrWhiteSpace(storageFolder);
        _storageFolder = storageFolder;
        _logger = logger;
    }

    public async Task<object?> ExecuteAsync(TradingViewPersistenceOperation operation, JsonElement payload)
    {
        // Waits with no timeout or cancellation, so a slow disk write holds up every other caller
        // until it finishes.
        await _gate.WaitAsync();
        try
        {
            // Loading happens inside the gate, so two concurrent first calls cannot both read the
            // files.
            var document = await GetDocumentAsync();
            // Each operation maps to one handler. The two list operations are inlined and sorted
            // by ordinal name so their order is stable across calls. An unknown value throws
            // ArgumentOutOfRangeException, and the gate is released either way in finally.
            return operation switch
            {
                TradingViewPersistenceOperation.Bootstrap => CreateBootstrap(document),
                TradingViewPersistenceOperation.ApplySettings => await ApplySettingsAsync(document, payload),
                TradingViewPersistenceOperation.GetAllCharts => GetAllCharts(document),
                TradingViewPersistenceOperation.SaveChart => await SaveChartAsync(document, payload),
                TradingViewPersistenceOperation.GetChartContent => await GetChartContentAsync(document, payload),
                TradingViewPersistenceOperation.RemoveChart => await RemoveChartAsync(document, payload),
                TradingViewPersistenceOperation.GetAllStudyTemplates => document.StudyTemplates.Values
                    .OrderBy(template => template.Name, StringComparer.Ordinal)
                    .Select(template => new { template.Name })
                    .ToArray(),
                TradingViewPersistenceOperation.SaveStudyTemplate => await SaveStudyTemplateAsync(document, payload),
                TradingViewPersistenceOperation.GetStudyTemplateContent => GetStudyTemplateContent(document, payload),
                TradingViewPersistenceOperation.RemoveStudyTemplate => await RemoveStudyTemplateAsync(document, payload),
                TradingViewPersistenceOperation.GetDrawingTemplates => GetDrawingTemplates(document, payload),
                TradingViewPersistenceOperation.SaveDrawingTemplate => await SaveDrawingTemplateAsync(document, payload),
                TradingViewPersistenceOperation.LoadDrawingTemplate => LoadDrawingTemplate(document, payload),
                TradingViewPersistenceOperation.RemoveDrawingTemplate => await RemoveDrawingTemplateAsync(document, payload),
                TradingViewPersistenceOperation.GetAllChartTemplates => document.ChartTemplates.Keys
                    .OrderBy(name => name, StringComparer.Ordinal)
                    .ToArray(),
                TradingViewPersistenceOperation.SaveChartTemplate => await SaveChartTemplateAsync(document, payload),
                TradingViewPersistenceOperation.GetChartTemplateContent => GetChartTemplateContent(document, payload),
                TradingViewPersistenceOperation.RemoveChartTemplate => await RemoveChartTemplateAsync(document, payload),
                TradingViewPersistenceOperation.SaveLineToolsAndGroups => await SaveLineToolsAndGroupsAsync(document, payload),
                TradingViewPersistenceOperation.LoadLineToolsAndGroups => LoadLineToolsAndGroups(document, payload),
                _ => throw new ArgumentOutOfRangeException(nameof(operation), operation, "Unsupported TradingView persistence operation.")
            };
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Returns the settings, the last opened layout and only a count of charts; chart contents are
    /// fetched one at a time through GetChartContentAsync.
    /// </summary>
    private static object CreateBootstrap(TradingViewStorageDocument document)
        => new { document.Settings, document.LastOpenedLayoutId, ChartCount = document.Charts.Count };

    /// <summary>
    /// Applies a settings patch in which 'values' upserts string entries and 'removed' deletes
    /// keys; both parts are optional. The file is written only when something actually differed.
    /// For example, setting 'theme' to 'dark' when it already is 'dark', and removing a key that
    /// does not exist, leaves changed false and writes nothing.
    /// </summary>
    private async Task<object?> ApplySettingsAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var changed = false;
        if (payload.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in values.EnumerateObject())
            {
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException($"TradingView setting '{property.Name}' is not a string.");
                }

                var value = property.Value.GetString() ?? string.Empty;
                // The comparison runs before the assignment below so that changed reflects the old
                // value.
                changed |= !document.Settings.TryGetValue(property.Name, out var current)
                    || !string.Equals(current, value, StringComparison.Ordinal);
                document.Settings[property.Name] = value;
            }
        }

        if (payload.TryGetProperty("removed", out var removed) && removed.ValueKind == JsonValueKind.Array)
        {
            foreach (var key in removed.EnumerateArray())
            {
                if (key.ValueKind != JsonValueKind.String)
                {
                    throw new InvalidDataException("A removed TradingView setting key is not a string.");
                }

                // Remove returns false for an absent key, so only real deletions count as a
                // change.
                changed |= document.Settings.Remove(key.GetString()!);
            }
        }

        if (changed)
        {
            await SaveDocumentAsync(document);
        }

        return null;
    }

    /// <summary>
    /// Lists chart metadata newest first by Timestamp and leaves out Content; the cast to object
    /// makes the result an object[] of anonymous items.
    /// </summary>
    private static object[] GetAllCharts(TradingViewStorageDocument document)
        => document.Charts.Values
            .OrderByDescending(chart => chart.Timestamp)
            .Select(chart => (object)new
            {
                chart.Id,
                chart.Name,
                chart.Symbol,
                chart.Resolution,
                chart.Timestamp
            })
            .ToArray();

    private async Task<object?> SaveChartAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        // A missing, null or blank id means a new layout, which gets a generated id of 'layout-'
        // followed by 32 hex digits. An existing id replaces that chart wholesale.
        var id = GetOptionalId(payload, "id");
        if (string.IsNullOrWhiteSpace(id))
        {
            id = $"layout-{Guid.NewGuid():N}";
        }

        var chart = new TradingViewChartRecord
        {
            Id = id,
            Name = GetRequiredString(payload, "name"),
            Symbol = GetRequiredString(payload, "symbol"),
            Resolution = GetRequiredString(payload, "resolution"),
            Content = GetRequiredString(payload, "content"),
            Timestamp = GetRequiredInt64(payload, "timestamp")
        };
        document.Charts[id] = chart;
        // Saving a chart also marks it as the last opened one, and the given or generated id is
        // returned to the caller.
        document.LastOpenedLayoutId = id;
        await SaveDocumentAsync(document);
        return id;
    }

    private async Task<object?> GetChartContentAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var id = GetRequiredId(payload, "id");
        if (!document.Charts.TryGetValue(id, out var chart))
        {
            throw new KeyNotFoundException($"TradingView layout '{id}' was not found.");
        }

        // Opening a layout records it as last opened, and the file is written only when that id
        // actually changed.
        if (!string.Equals(document.LastOpenedLayoutId, id, StringComparison.Ordinal))
        {
            document.LastOpenedLayoutId = id;
            await SaveDocumentAsync(document);
        }

        return chart.Content;
    }

    /// <summary>
    /// Deletes the layout, its chart-local drawing buckets (global buckets are kept), and the
    /// last-opened marker if it pointed at this layout. An unknown id changes nothing and saves
    /// nothing.
    /// </summary>
    private async Task<object?> RemoveChartAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var id = GetRequiredId(payload, "id");
        var changed = document.Charts.Remove(id);
        changed |= document.DrawingBuckets.RemoveAll(
            bucket => !bucket.IsGlobal && string.Equals(bucket.LayoutId, id, StringComparison.Ordinal)) > 0;
        if (string.Equals(document.LastOpenedLayoutId, id, StringComparison.Ordinal))
        {
            document.LastOpenedLayoutId = null;
            changed = true;
        }

        if (changed)
        {
            await SaveDocumentAsync(document);
        }

        return null;
    }

    private async Task<object?> SaveStudyTemplateAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        // Study templates are keyed by name, so saving an existing name replaces it; the document
        // is saved on every call.
        var name = GetRequiredString(payload, "name");
        document.StudyTemplates[name] = new TradingViewNamedContent
        {
            Name = name,
            Content = GetRequiredString(payload, "content")
        };
        await SaveDocumentAsync(document);
        return null;
    }

    private static object GetStudyTemplateContent(TradingViewStorageDocument document, JsonElement payload)
    {
        var name = GetRequiredString(payload, "name");
        if (!document.StudyTemplates.TryGetValue(name, out var template))
        {
            throw new KeyNotFoundException($"TradingView study template '{name}' was not found.");
        }

        return template.Content;
    }

    private async Task<object?> RemoveStudyTemplateAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var name = GetRequiredString(payload, "name");
        if (document.StudyTemplates.Remove(name))
        {
            await SaveDocumentAsync(document);
        }

        return null;
    }

    /// <summary>
    /// An unknown tool yields an empty array rather than an error.
    /// </summary>
    private static object GetDrawingTemplates(TradingViewStorageDocument document, JsonElement payload)
    {
        var toolName = GetRequiredString(payload, "toolName");
        return document.DrawingTemplates.TryGetValue(toolName, out var templates)
            ? templates.Keys.OrderBy(name => name, StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
    }

    private async Task<object?> SaveDrawingTemplateAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var toolName = GetRequiredString(payload, "toolName");
        var templateName = GetRequiredString(payload, "templateName");
        // Creates the per-tool dictionary on the first save for that tool, with ordinal keys to
        // match the ordinal sort used when listing.
        if (!document.DrawingTemplates.TryGetValue(toolName, out var templates))
        {
            templates = new Dictionary<string, string>(StringComparer.Ordinal);
            document.DrawingTemplates[toolName] = templates;
        }

        templates[templateName] = GetRequiredString(payload, "content");
        await SaveDocumentAsync(document);
        return null;
    }

    private static object LoadDrawingTemplate(TradingViewStorageDocument document, JsonElement payload)
    {
        var toolName = GetRequiredString(payload, "toolName");
        var templateName = GetRequiredString(payload, "templateName");
        if (!document.DrawingTemplates.TryGetValue(toolName, out var templates)
            || !templates.TryGetValue(templateName, out var content))
        {
            throw new KeyNotFoundException($"TradingView drawing template '{toolName}/{templateName}' was not found.");
        }

        return content;
    }

    private async Task<object?> RemoveDrawingTemplateAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var toolName = GetRequiredString(payload, "toolName");
        var templateName = GetRequiredString(payload, "templateName");
        // When there is nothing to remove, the method returns early and no save happens.
        if (!document.DrawingTemplates.TryGetValue(toolName, out var templates) || !templates.Remove(templateName))
        {
            return null;
        }

        // A tool whose last template is removed is dropped, so neither the listing nor the file
        // keeps empty tools.
        if (templates.Count == 0)
        {
            document.DrawingTemplates.Remove(toolName);
        }

        await SaveDocumentAsync(document);
        return null;
    }

    private async Task<object?> SaveChartTemplateAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var name = GetRequiredString(payload, "name");
        // Chart template content is kept as raw JSON of any kind rather than as a string. Clone
        // gives a copy that does not depend on the payload's underlying document.
        var content = GetRequiredProperty(payload, "content");
        document.ChartTemplates[name] = content.Clone();
        await SaveDocumentAsync(document);
        return null;
    }

    private static object GetChartTemplateContent(TradingViewStorageDocument document, JsonElement payload)
    {
        var name = GetRequiredString(payload, "name");
        if (!document.ChartTemplates.TryGetValue(name, out var template))
        {
            throw new KeyNotFoundException($"TradingView chart template '{name}' was not found.");
        }

        return template;
    }

    private async Task<object?> RemoveChartTemplateAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var name = GetRequiredString(payload, "name");
        if (document.ChartTemplates.Remove(name))
        {
            await SaveDocumentAsync(document);
        }

        return null;
    }

    /// <summary>
    /// Applies a drawing patch for one chart. 'state.sources' and 'state.groups' map ids to
    /// entries, where a JSON null deletes that id and any other value upserts it. Sources whose own
    /// 'state' is null are stripped first by RestorableDrawingPatch. The patch goes to the single
    /// global bucket when 'isGlobal' is true, otherwise to the bucket for this layout and chart.
    /// </summary>
    private async Task<object?> SaveLineToolsAndGroupsAsync(TradingViewStorageDocument document, JsonElement payload)
    {
        var layoutId = GetOptionalId(payload, "layoutId");
        var chartId = GetRequiredId(payload, "chartId");
        // Any value other than JSON true, including a missing property or the string "true", means
        // chart-local.
        var isGlobal = payload.TryGetProperty("isGlobal", out var globalElement)
            && globalElement.ValueKind == JsonValueKind.True;
        var state = GetRequiredProperty(payload, "state");
        var sources = RestorableDrawingPatch(GetOptionalObject(state, "sources"));
        var groups = GetOptionalObject(state, "groups");

        var target = FindDrawingBucket(document, isGlobal, layoutId, chartId);
        var changed = false;
        // Writing entries globally removes the same ids from this layout's chart-local bucket, so
        // one id is not stored in both places. This step is skipped when no layoutId is given.
        if (isGlobal && layoutId is not null)
        {
            var chartLocal = FindDrawingBucket(document, false, layoutId, chartId);
            if (chartLocal is not null)
            {
                changed |= RemoveEntryIds(chartLocal.Sources, sources);
                changed |= RemoveEntryIds(chartLocal.Groups, groups);
                changed |= RemoveBucketIfEmpty(document, chartLocal);
            }
        }

        // A bucket is created only when the patch inserts something; a patch of deletions against
        // a missing bucket does nothing.
        if (target is null && (HasDrawingUpserts(sources) || HasDrawingUpserts(groups)))
        {
            target = CreateDrawingBucket(document, isGlobal, layoutId, chartId);
            changed = true;
        }

        if (target is not null)
        {
            changed |= ApplyDrawingEntries(target.Sources, sources);
            changed |= ApplyDrawingEntries(target.Groups, groups);
            // Deleting the last entries also drops the bucket itself from the document.
            changed |= RemoveBucketIfEmpty(document, target);
        }

        if (changed)
        {
            await SaveDocumentAsync(document);
        }

        return null;
    }

    /// <summary>
    /// Builds the drawing state to show for one chart from the global bucket and this layout's
    /// chart-local bucket, and returns null when the result is empty.
    /// </summary>
    private static object? LoadLineToolsAndGroups(TradingViewStorageDocument document, JsonElement payload)
    {
        var layoutId = GetOptionalId(payload, "layoutId");
        var chartId = GetRequiredId(payload, "chartId");
        var sharingMode = payload.TryGetProperty("sharingMode", out var sharingElement)
            && sharingElement.ValueKind == JsonValueKind.String
            ? sharingElement.GetString()
            : null;
        var global = FindDrawingBucket(document, true, null, chartId);
        var chartLocal = layoutId is null ? null : FindDrawingBucket(document, false, layoutId, chartId);
        var sources = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var groups = new Dictionary<string, JsonElement>(StringComparer.Ordinal);

        // The 'global' mode returns only the global bucket's entries.
        if (string.Equals(sharingMode, "global", StringComparison.Ordinal))
        {
            MergeDrawingBucket(global, sources, groups, overwrite: true);
        }
        else if (sharingMode is not null)
        {
            // Any other sharing mode returns the chart-local entries minus every source id the
            // global bucket holds with a non-null state, so globally owned ids do not appear
            // twice.
            MergeDrawingBucket(chartLocal, sources, groups, overwrite: true);
            if (global is not null)
            {
                foreach (var (id, source) in global.Sources)
                {
                    if (!HasNullDrawingState(source))
                    {
                        sources.Remove(id);
                    }
                }
            }
        }
        else
        {
            // With no sharing mode, both buckets are merged. Global entries go in first with
            // overwrite, and chart-local ones fill only ids still missing, so the global entry
            // wins for an id present in both.
            MergeDrawingBucket(global, sources, groups, overwrite: true);
            MergeDrawingBucket(chartLocal, sources, groups, overwrite: false);
        }

        return sources.Count == 0 && groups.Count == 0
            ? null
            : new { Sources = sources, Groups = groups };
    }

    /// <summary>
    /// Global buckets get a null LayoutId and an empty ChartId, because FindDrawingBucket matches
    /// them on IsGlobal alone.
    /// </summary>
    private static TradingViewDrawingBucket CreateDrawingBucket(
        TradingViewStorageDocument document,
        bool isGlobal,
        string? layoutId,
        string chartId)
    {
        var bucket = new TradingViewDrawingBucket
        {
            IsGlobal = isGlobal,
            LayoutId = isGlobal ? null : layoutId,
            ChartId = isGlobal ? string.Empty : chartId
        };
        document.DrawingBuckets.Add(bucket);
        return bucket;
    }

    /// <summary>
    /// A global lookup compares only IsGlobal, so the first global bucket serves every chart.
    /// Because &amp;&amp; binds tighter than ||, a chart-local lookup needs both LayoutId and
    /// ChartId to match ordinally, and a null layoutId matches only a null LayoutId.
    /// </summary>
    private static TradingViewDrawingBucket? FindDrawingBucket(
        TradingViewStorageDocument document,
        bool isGlobal,
        string? layoutId,
        string chartId)
        => document.DrawingBuckets.FirstOrDefault(bucket => bucket.IsGlobal == isGlobal
            && (isGlobal || string.Equals(bucket.LayoutId, layoutId, StringComparison.Ordinal)
                && string.Equals(bucket.ChartId, chartId, StringComparison.Ordinal)));

    /// <summary>
    /// True when the entries object holds at least one non-null value, meaning there is something
    /// to insert. Null input, non-objects and all-null patches give false.
    /// </summary>
    private static bool HasDrawingUpserts(JsonElement? entries)
        => entries is { ValueKind: JsonValueKind.Object } value
            && value.EnumerateObject().Any(property => property.Value.ValueKind != JsonValueKind.Null);

    /// <summary>
    /// Matches an entry object whose 'state' property is present and JSON null; an entry with no
    /// 'state', or a bare null entry, does not match.
    /// </summary>
    private static bool HasNullDrawingState(JsonElement source)
        => source.ValueKind == JsonValueKind.Object
            && source.TryGetProperty("state", out var state)
            && state.ValueKind == JsonValueKind.Null;

    /// <summary>
    /// Strips sources whose 'state' is null and builds a new element from the rest. For example,
    /// {"a":{"state":null},"b":{"state":1},"c":null} becomes {"b":{"state":1},"c":null}, keeping
    /// the bare null so it still deletes 'c'. Non-object input, including null, is returned
    /// unchanged.
    /// </summary>
    private static JsonElement? RestorableDrawingPatch(JsonElement? sources)
    {
        if (sources is not { ValueKind: JsonValueKind.Object } value)
        {
            return sources;
        }

        var filtered = value.EnumerateObject()
            .Where(property => !HasNullDrawingState(property.Value))
            .ToDictionary(property => property.Name, property => property.Value);
        return JsonSerializer.SerializeToElement(filtered);
    }

    /// <summary>
    /// Applies id-keyed entries to one bucket dictionary and reports whether anything changed,
    /// which lets the caller skip the save.
    /// </summary>
    private static bool ApplyDrawingEntries(Dictionary<string, JsonElement> target, JsonElement? entries)
    {
        if (entries is not { ValueKind: JsonValueKind.Object } value)
        {
            return false;
        }

        var changed = false;
        foreach (var property in value.EnumerateObject())
        {
            if (property.Value.ValueKind == JsonValueKind.Null)
            {
                changed |= target.Remove(property.Name);
                continue;
            }

            // DeepEquals stops an identical entry from being rewritten, so a repeated patch leaves
            // changed false. Stored values are cloned so they stay valid beyond the payload's
            // document.
            if (!target.TryGetValue(property.Name, out var current) || !JsonElement.DeepEquals(current, property.Value))
            {
                target[property.Name] = property.Value.Clone();
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// Removes every id named in the patch, whether its value there is null or a full entry.
    /// </summary>
    private static bool RemoveEntryIds(Dictionary<string, JsonElement> target, JsonElement? entries)
    {
        if (entries is not { ValueKind: JsonValueKind.Object } value)
        {
            return false;
        }

        var changed = false;
        foreach (var property in value.EnumerateObject())
        {
            changed |= target.Remove(property.Name);
        }

        return changed;
    }

    /// <summary>
    /// Copies a bucket's entries into the result maps. With overwrite false, existing ids are kept,
    /// which is how the caller sets precedence. Sources with a null 'state' are never copied, while
    /// groups are copied without that check. A null bucket adds nothing.
    /// </summary>
    private static void MergeDrawingBucket(
        TradingViewDrawingBucket? bucket,
        Dictionary<string, JsonElement> sources,
        Dictionary<string, JsonElement> groups,
        bool overwrite)
    {
        if (bucket is null)
        {
            return;
        }

        foreach (var (id, source) in bucket.Sources)
        {
            if (HasNullDrawingState(source))
            {
                continue;
            }

            if (overwrite || !sources.ContainsKey(id))
            {
                sources[id] = source;
            }
        }

        foreach (var (id, group) in bucket.Groups)
        {
            if (overwrite || !groups.ContainsKey(id))
            {
                groups[id] = group;
            }
        }
    }

    /// <summary>
    /// Short-circuits so the bucket is removed only when both maps are empty, and returns true only
    /// if it was actually in the list.
    /// </summary>
    private static bool RemoveBucketIfEmpty(TradingViewStorageDocument document, TradingViewDrawingBucket bucket)
        => bucket.Sources.Count == 0 && bucket.Groups.Count == 0 && document.DrawingBuckets.Remove(bucket);

    /// <summary>
    /// Returns the cached document if there is one; otherwise it tries the primary file, then the
    /// backup, then falls back to an empty document. A document recovered from the backup is
    /// written straight back as the new primary. Since _primaryIsUsable is still false at that
    /// point, the write does not copy the bad primary over the backup.
    /// </summary>
    private async Task<TradingViewStorageDocument> GetDocumentAsync()
    {
        if (_document is not null)
        {
            return _document;
        }

        // Ensures the folder exists before the files are looked up.
        Directory.CreateDirectory(_storageFolder);
        var primaryPath = Path.Combine(_storageFolder, StorageFileName);
        var backupPath = Path.Combine(_storageFolder, BackupFileName);
        _document = await TryLoadDocumentAsync(primaryPath);
        if (_document is not null)
        {
            _primaryIsUsable = true;
            return _document;
        }

        _document = await TryLoadDocumentAsync(backupPath);
        if (_document is not null)
        {
            if (_logger is not null)
            {
                await _logger.Warn("TradingView local persistence recovered from its backup file.");
            }

            await SaveDocumentAsync(_document);
            return _document;
        }

        // A warning is logged only when some file existed but neither could be used; a first run
        // with no files starts empty silently.
        if (File.Exists(primaryPath) || File.Exists(backupPath))
        {
            if (_logger is not null)
            {
                await _logger.Warn("TradingView local persistence could not be read and was reset.");
            }
        }

        // The empty document is not written here but on the first change. Because _primaryIsUsable
        // stays false, that first save leaves the existing backup untouched.
        _document = new();
        return _document;
    }

    /// <summary>
    /// Returns null for a missing file, a read or parse failure, a JSON null, or any schema version
    /// other than CurrentSchemaVersion, so the caller treats them all alike; other exception types
    /// propagate.
    /// </summary>
    private static async Task<TradingViewStorageDocument?> TryLoadDocumentAsync(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(path);
            var document = JsonSerializer.Deserialize<TradingViewStorageDocument>(json, StorageJsonOptions);
            if (document?.SchemaVersion != CurrentSchemaVersion)
            {
                return null;
            }

            // Normalize runs only on documents that passed the version check.
            document.Normalize();
            return document;
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException
            or JsonException
            or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Serializes the whole document to a uniquely named temporary file first, so a failed write
    /// never touches the primary. Only after that write succeeds is the current primary copied to
    /// the backup, and then the temporary file replaces the primary.
    /// </summary>
    private async Task SaveDocumentAsync(TradingViewStorageDocument document)
    {
        Directory.CreateDirectory(_storageFolder);
        var primaryPath = Path.Combine(_storageFolder, StorageFileName);
        var backupPath = Path.Combine(_storageFolder, BackupFileName);
        var temporaryPath = Path.Combine(
            _storageFolder,
            $"{StorageFileName}.{Guid.NewGuid():N}.tmp");

        try
        {
            var json = JsonSerializer.Serialize(document, StorageJsonOptions);
            await File.WriteAllTextAsync(temporaryPath, json);
            if (_primaryIsUsable && File.Exists(primaryPath))
            {
                File.Copy(primaryPath, backupPath, overwrite: true);
            }

            File.Move(temporaryPath, primaryPath, overwrite: true);
            // The file just moved into place was written by this instance, so later saves may back
            // it up.
            _primaryIsUsable = true;
        }
        finally
        {
            // If any step threw before the move, the leftover temporary file is deleted; after a
            // successful move the path no longer exists, so nothing is deleted.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Requires an existing string property with at least one non-whitespace character. Missing,
    /// null, non-string, empty and blank values all throw InvalidDataException.
    /// </summary>
    private static string GetRequiredString(JsonElement payload, string propertyName)
    {
        var property = GetRequiredProperty(payload, propertyName);
        if (property.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"TradingView persistence property '{propertyName}' is not a string.");
        }

        var value = property.GetString();
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"TradingView persistence property '{propertyName}' is empty.");
        }

        return value;
    }

    private static string GetRequiredId(JsonElement payload, string propertyName)
        => GetOptionalId(payload, propertyName)
            ?? throw new InvalidDataException($"TradingView persistence property '{propertyName}' is missing.");

    /// <summary>
    /// Accepts a string or a number as an identifier, keeping a number as its raw JSON text, so 42
    /// becomes "42" and 4.20 stays "4.20". Missing, null and blank values give null, and any other
    /// kind throws.
    /// </summary>
    private static string? GetOptionalId(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out var property)
            || property.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        var value = property.ValueKind switch
        {
            JsonValueKind.String => property.GetString(),
            JsonValueKind.Number => property.GetRawText(),
            _ => throw new InvalidDataException($"TradingView persistence property '{propertyName}' is not an identifier.")
        };
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Numbers with a fraction or outside the long range, such as 1.5, fail TryGetInt64 and throw
    /// InvalidDataException.
    /// </summary>
    private static long GetRequiredInt64(JsonElement payload, string propertyName)
    {
        var property = GetRequiredProperty(payload, propertyName);
        if (property.ValueKind != JsonValueKind.Number || !property.TryGetInt64(out var value))
        {
            throw new InvalidDataException($"TradingView persistence property '{propertyName}' is not an integer.");
        }

        return value;
    }

    private static JsonElement GetRequiredProperty(JsonElement payload, string propertyName)
    {
        // A payload that is not an object is reported as a missing property instead of reaching
        // TryGetProperty, which would throw on a non-object.
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(propertyName, out var property))
        {
            throw new InvalidDataException($"TradingView persistence property '{propertyName}' is missing.");
        }

        return property;
    }

    /// <summary>
    /// A missing or null property gives null, while a present value of any other non-object kind
    /// throws.
    /// </summary>
    private static JsonElement? GetOptionalObject(JsonElement payload, string propertyName)
    {
        if (!payload.TryGetProperty(propertyName, out var property) || property.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (property.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"TradingView persistence property '{propertyName}' is not an object.");
        }

        return property;
    }
}
