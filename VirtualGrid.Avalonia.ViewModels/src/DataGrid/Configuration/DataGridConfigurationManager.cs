/*
 * Keeps grid configurations in memory keyed by Guid and persists the whole set to a single JSON
 * file. InitialiseAsync loads the file once; Store replaces an entry and signals a subject, and a
 * throttled subscription saves after five seconds with no further Store. A semaphore serialises
 * the load and every save, and DisposeAsync stops the pending pipeline and then awaits one final
 * save.
 */
#nullable enable
using ReactiveUI;

namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public class DataGridConfigurationManager : IDisposable, IAsyncDisposable
{
    private readonly Dictionary<Guid, DataGridConfig> _dataGrids;
    private readonly Subject<Unit> _saveSubject;
    private readonly IDisposable _saveSubscription;

    private string _gridConfigFilePath = string.Empty;
    private bool _isInitialised;

    // Single gate for file operations:
    private readonly SemaphoreSlim _gridSemaphore = new(1);

    public DataGridConfigurationManager()
    {
        _dataGrids = new();
        _saveSubject = new();

        // Debounced observer: if multiple Stores happen in quick succession, we only do one save after 5s idle.
        _saveSubscription = _saveSubject
            .Throttle(TimeSpan.FromSeconds(5))
            .ObserveOn(RxApp.MainThreadScheduler)
            .SelectMany(async (_, cancellationToken) =>
            {
                // The token is cancelled when the subscription is disposed, so a save that has not
                // yet started is skipped after disposal.
                if (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        await SaveAsync();
                    }
                    catch (Exception)
                    {
                        // A failed save is dropped; the next Store schedules another.
                    }
                }

                return Unit.Default;
            })
            .Subscribe();
    }

    public bool IsInitialised => _isInitialised;

    // Retrieve from memory
    public DataGridConfig? Load(Guid guid) => _dataGrids.GetValueOrDefault(guid);

    // Store in memory and schedule a save
    public void Store(Guid guid, DataGridConfig config)
    {
        if (config is null) throw new ArgumentNullException(nameof(config));

        // A repeated Guid overwrites the earlier config. Entries stored before InitialiseAsync
        // stay in memory, but are cleared if it then loads a file.
        _dataGrids[guid] = config;

        // Signal the observable to save:
        _saveSubject.OnNext(Unit.Default);
    }

    // Initialise once (async) to load from file
    public async Task InitialiseAsync(string gridConfigFilePath)
    {
        // Checked before and again after taking the semaphore, so concurrent callers load the file
        // at most once.
        if (IsInitialised)
            return;

        try
        {
            await _gridSemaphore.WaitAsync().ConfigureAwait(false);
            if (IsInitialised)
                return;

            _gridConfigFilePath = gridConfigFilePath;
            if (File.Exists(_gridConfigFilePath))
            {
                var json = await File.ReadAllTextAsync(_gridConfigFilePath).ConfigureAwait(false);
                var dict = JsonSerializer.Deserialize<Dictionary<Guid, DataGridConfig>>(json, DataGridConfig.SerializerOptions);
                if (dict != null)
                {
                    _dataGrids.Clear();
                    foreach (var kv in dict)
                        _dataGrids.Add(kv.Key, kv.Value);
                }
            }
        }
        finally
        {
            // Set even when reading or parsing throws, so a failed load is not retried; the
            // exception still reaches the caller.
            _isInitialised = true;
            _gridSemaphore.Release();
        }
    }

    // The actual save method
    private async Task SaveAsync()
    {
        // Acquire the lock asynchronously
        await _gridSemaphore.WaitAsync().ConfigureAwait(false);

        try
        {
            if (!_isInitialised || string.IsNullOrWhiteSpace(_gridConfigFilePath))
            {
                // There's Nothing to store
                return;
            }

            var dir = Path.GetDirectoryName(_gridConfigFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                Directory.CreateDirectory(dir);

            if (File.Exists(_gridConfigFilePath))
                File.Move(_gridConfigFilePath, _gridConfigFilePath + ".old", true);

            // All stored grids go into one document keyed by Guid.
            var json = JsonSerializer.Serialize(_dataGrids, DataGridConfig.SerializerOptions);

            await File.WriteAllTextAsync(_gridConfigFilePath, json).ConfigureAwait(false);
        }
        finally
        {
            _gridSemaphore.Release();
        }
    }

    public void Dispose()
    {
        // Disposing these drops any save still waiting out the throttle.
        _saveSubject.Dispose();
        _saveSubscription.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        Dispose();
        // The final save runs after the pipeline is gone, so changes not yet written are flushed
        // once.
        await SaveAsync().ConfigureAwait(false);
    }
}
