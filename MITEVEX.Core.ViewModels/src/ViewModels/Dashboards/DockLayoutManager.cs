/*
 * Saves dock layouts as one JSON file per layout id in a folder and loads them back. QueueSave
 * adds a root dock to a set and signals a subject. The throttled subscription built in the
 * constructor then calls SaveAsync, which drains that set one layout at a time. Three kinds of
 * semaphore order the work: one lets a single save pass run, one per file path keeps a load and a
 * save of the same file apart, and one guards the shared serializer. Loading can rewrite
 * registered legacy type names in the JSON before it is deserialised. Once shutdown starts,
 * QueueSave is ignored and ShutdownAsync flushes what is still queued.
 */
using System.Collections.Concurrent;
using Dock.Model.Core;
using Dock.Model.Controls;
using Dock.Serializer;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using ReactiveUI;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public class DockLayoutManager : IAsyncDisposable, IDisposable
{
    private readonly IDockSerializer _serializer;
    /// <summary>
    /// Lock for _layoutQueue and _isShuttingDown; QueueSave, TryDequeueLayout, the requeue in
    /// SaveAsync and StopQueueingSaves all take it.
    /// </summary>
    private readonly object _layoutQueueGate = new();
    /// <summary>
    /// Pending layouts; being a set, a root dock queued twice before a pass is written once.
    /// </summary>
    private readonly HashSet<IRootDock> _layoutQueue = new();
    /// <summary>
    /// Lets only one SaveAsync pass drain the queue at a time, so a throttled save and a shutdown
    /// flush do not interleave.
    /// </summary>
    private readonly SemaphoreSlim _saveSemaphore = new(1);
    /// <summary>
    /// Guards _serializer, which SaveAsync uses and LoadAsync also uses when no service provider is
    /// passed.
    /// </summary>
    private readonly SemaphoreSlim _sharedSerializerSemaphore = new(1);
    /// <summary>
    /// One semaphore per layout file path, created on first use and never removed here; ordinal
    /// keys mean paths differing only in case get separate entries.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _layoutSemaphores = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps legacy type names found in saved JSON to replacement full type names;
    /// OpenLayoutStreamAsync applies them.
    /// </summary>
    private readonly Dictionary<string, string> _legacyTypeAliases = new(StringComparer.Ordinal);
    private readonly Subject<Unit> _saveSubject = new();
    private readonly IDisposable _saveSubscription;
    private readonly Func<IServiceProvider, IDockSerializer> _serializerFactory;
    /// <summary>
    /// Relative folder used until Initialise sets another.
    /// </summary>
    private string _layoutFolderPath = "Layouts";
    /// <summary>
    /// Set once by StopQueueingSaves; after that QueueSave drops layouts.
    /// </summary>
    private bool _isShuttingDown;
    /// <summary>
    /// Loads that pass a service provider get a new DockSerializer built from it.
    /// </summary>
    public DockLayoutManager(IDockSerializer serializer)
        : this(serializer, serviceProvider => new DockSerializer(serviceProvider))
    {
    }

    /// <summary>
    /// The factory builds the per-load serializer used when LoadAsync receives a service provider.
    /// </summary>
    internal DockLayoutManager(IDockSerializer serializer, Func<IServiceProvider, IDockSerializer> serializerFactory)
    {
        _serializer = serializer;
        _serializerFactory = serializerFactory;
        // Saves run only after 5 seconds with no new QueueSave call, so a burst of layout changes
        // becomes one SaveAsync pass on the main-thread scheduler. A failed pass is caught here, so
        // later auto-saves still run; the layout it could not write stays queued for them.
        _saveSubscription = _saveSubject
            .Throttle(TimeSpan.FromSeconds(5))
            .ObserveOn(RxApp.MainThreadScheduler)
            .SelectMany(async (_, cancellationToken) =>
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await SaveAsync();
                    }
                    catch (Exception)
                    {
                    }
                }

                return Unit.Default;
            })
            .Subscribe();
    }

    /// <summary>
    /// Only later path lookups use the new folder; files already written are not moved.
    /// </summary>
    public void Initialise(string layoutFolderPath)
    {
        _layoutFolderPath = layoutFolderPath;
    }

    /// <summary>
    /// Registering the same legacy name again replaces the earlier mapping. A replacement type
    /// whose FullName is null throws instead of being stored.
    /// </summary>
    public void RegisterLegacyTypeAlias(string legacyTypeName, Type replacementType)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(legacyTypeName);
        ArgumentNullException.ThrowIfNull(replacementType);
        _legacyTypeAliases[legacyTypeName] = replacementType.FullName
            ?? throw new ArgumentException("Replacement type must have a full name.", nameof(replacementType));
    }

    /// <summary>
    /// The add and the signal happen under the shutdown lock, so nothing can be queued or signalled
    /// after StopQueueingSaves has disposed the subject.
    /// </summary>
    public void QueueSave(IRootDock layout)
    {
        lock (_layoutQueueGate)
        {
            if (_isShuttingDown)
            {
                return;
            }

            _layoutQueue.Add(layout);
            _saveSubject.OnNext(Unit.Default);
        }
    }

    /// <summary>
    /// Takes the save, per-file and serializer semaphores in that order, the same order LoadAsync
    /// uses, so the two never wait on each other in reverse. If a write throws, the exception ends
    /// the pass and the other layouts stay queued.
    /// </summary>
    public async Task SaveAsync()
    {
        await _saveSemaphore.WaitAsync();

        try
        {
            if (!Directory.Exists(_layoutFolderPath))
            {
                Directory.CreateDirectory(_layoutFolderPath);
            }

            // The lock is taken for each item, so layouts queued while the pass runs are written
            // before it ends.
            while (TryDequeueLayout(out var layout))
            {
                // TryDequeueLayout returned true, so layout is not null here.
                var path = GetLayoutPath(layout!.Id);
                var layoutSemaphore = GetLayoutSemaphore(path);
                await layoutSemaphore.WaitAsync();

                try
                {
                    await _sharedSerializerSemaphore.WaitAsync();

                    try
                    {
                        // The layout's docks belong to the UI thread, so they are read there.
                        await using var stream = File.Create(path);
                        _serializer.Save(stream, layout);
                    }
                    catch
                    {
                        // A layout that could not be written is queued again, so the next save
                        // or the shutdown flush writes it.
                        lock (_layoutQueueGate)
                        {
                            _layoutQueue.Add(layout);
                        }

                        // The rethrow reaches the subscription's catch, or the caller of SaveAsync
                        // or ShutdownAsync.
                        throw;
                    }
                    finally
                    {
                        _sharedSerializerSemaphore.Release();
                    }
                }
                finally
                {
                    layoutSemaphore.Release();
                }
            }
        }
        finally
        {
            _saveSemaphore.Release();
        }
    }

    /// <summary>
    /// Which element comes out first follows HashSet enumeration, so layouts are not written in the
    /// order they were queued.
    /// </summary>
    private bool TryDequeueLayout(out IRootDock? layout)
    {
        lock (_layoutQueueGate)
        {
            if (_layoutQueue.Count == 0)
            {
                layout = null;
                return false;
            }

            layout = _layoutQueue.First();
            _layoutQueue.Remove(layout);
            return true;
        }
    }

    /// <summary>
    /// Returns null when no file exists for the id. The per-file semaphore keeps a save of the same
    /// file from running during the read. A caller-supplied provider gets its own serializer and
    /// skips the shared-serializer semaphore.
    /// </summary>
    public async Task<IRootDock?> LoadAsync(Guid layoutId, IServiceProvider? serviceProvider = null)
    {
        var path = GetLayoutPath(layoutId.ToString());
        var layoutSemaphore = GetLayoutSemaphore(path);
        await layoutSemaphore.WaitAsync();

        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            await using var stream = await OpenLayoutStreamAsync(path);
            if (serviceProvider is not null)
            {
                var serializer = _serializerFactory(serviceProvider);
                return serializer.Load<IRootDock>(stream);
            }

            await _sharedSerializerSemaphore.WaitAsync();

            try
            {
                return _serializer.Load<IRootDock>(stream);
            }
            finally
            {
                _sharedSerializerSemaphore.Release();
            }
        }
        finally
        {
            layoutSemaphore.Release();
        }
    }

    /// <summary>
    /// Example: folder "Layouts" and id "abc" give "Layouts/abc.json", with the platform's
    /// separator.
    /// </summary>
    private string GetLayoutPath(string layoutId) => Path.Combine(_layoutFolderPath, $"{layoutId}.json");

    private SemaphoreSlim GetLayoutSemaphore(string path) => _layoutSemaphores.GetOrAdd(path, _ => new SemaphoreSlim(1));

    /// <summary>
    /// With no aliases the file is streamed directly. Otherwise the whole text is read, each legacy
    /// name is replaced by plain ordinal substring replacement wherever it occurs, and the result
    /// is returned as a read-only UTF-8 memory stream.
    /// </summary>
    private async Task<Stream> OpenLayoutStreamAsync(string path)
    {
        if (_legacyTypeAliases.Count == 0)
        {
            return File.OpenRead(path);
        }

        var json = await File.ReadAllTextAsync(path);
        foreach (var (legacyTypeName, replacementTypeName) in _legacyTypeAliases)
        {
            json = json.Replace(legacyTypeName, replacementTypeName, StringComparison.Ordinal);
        }

        return new MemoryStream(Encoding.UTF8.GetBytes(json), false);
    }

    /// <summary>
    /// Queueing stops first, so the flush that follows drains a queue QueueSave can no longer grow.
    /// </summary>
    public async Task ShutdownAsync()
    {
        StopQueueingSaves();
        await SaveAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await ShutdownAsync();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Synchronous disposal only stops queueing; layouts still in the queue are not written here.
    /// </summary>
    public void Dispose()
    {
        StopQueueingSaves();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The flag makes a second call return at once, so ShutdownAsync followed by Dispose does not
    /// dispose the subscription or subject twice.
    /// </summary>
    private void StopQueueingSaves()
    {
        lock (_layoutQueueGate)
        {
            if (_isShuttingDown)
            {
                return;
            }

            _isShuttingDown = true;
            _saveSubscription.Dispose();
            _saveSubject.Dispose();
        }
    }
}
