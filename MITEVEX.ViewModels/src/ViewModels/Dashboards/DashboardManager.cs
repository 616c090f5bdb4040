/*
 * Keeps the in-memory list of dashboard records, loads it from a JSON file at start-up and writes
 * it back. InitialiseAsync must run first: it fixes the storage paths, reads the file through the
 * dock serializer with text-rewrite fallbacks, converts UserDashboardInfo entries and adds the
 * portfolio dashboard. Every write takes the same route: records are cloned on the UI dispatcher,
 * then serialised and written through a temp file while holding a one-slot semaphore. QueueSave
 * debounces writes behind a delay, SaveAsync and FlushAsync write at once after any queued save,
 * and ShutdownAsync makes a final write and stops further queueing.
 */
using Dock.Serializer;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Dashboards
{
    public class DashboardManager : IAsyncDisposable, IDisposable
    {
        // ─────────────────────────────────────────────────────────────────
        // Fields
        // ─────────────────────────────────────────────────────────────────

        /// <summary>Well-known identifier for the user's permanent portfolio dashboard.</summary>
        public static readonly Guid DefaultPortfolioDashboardId = new("A19E5C1E-35FC-4EE3-864D-44A89B583767");

        /// <summary>
        /// Used to build a DockSerializer for each read and write, and to resolve the view models
        /// that the AddNew methods open.
        /// </summary>
        private readonly IServiceProvider _provider;
        private readonly ObservableCollection<DashboardInfo> _dashboards = [];
        private readonly ReadOnlyObservableCollection<DashboardInfo> _readOnlyItems;
        /// <summary>
        /// Lets only one snapshot write run at a time, so two saves never write the temp file or
        /// the target file together.
        /// </summary>
        private readonly SemaphoreSlim _saveGate = new(1, 1);
        /// <summary>
        /// Guards _queuedSaveCancellation, _queuedSaveTask and _shutdownTask, which QueueSave,
        /// FlushAsync, ShutdownAsync and the delayed saves all read and replace.
        /// </summary>
        private readonly object _queuedSaveGate = new();
        private readonly TimeSpan _saveDelay;
        /// <summary>
        /// When set, these replace capturing the snapshot on the dispatcher and writing it to disk;
        /// the public constructor leaves both null.
        /// </summary>
        private readonly Func<Task<List<DashboardInfo>>>? _captureSnapshot;
        private readonly Func<List<DashboardInfo>, CancellationToken, Task>? _writeSnapshot;
        private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Source for the most recent pending delayed save; null when none is pending.
        /// </summary>
        private CancellationTokenSource? _queuedSaveCancellation;
        /// <summary>
        /// Tail of the chain of delayed saves, where each save waits for the one before it.
        /// </summary>
        private Task _queuedSaveTask = Task.CompletedTask;
        /// <summary>
        /// Set once by ShutdownAsync; while it is non-null, QueueSave does nothing.
        /// </summary>
        private Task? _shutdownTask;
        private bool _isDisposed;
        /// <summary>
        /// Relative defaults that stay in use until InitialiseAsync replaces them.
        /// </summary>
        private string _storageFolderPath = "Layouts";
        private string _storageFilePath = "dashboards.json";

        public string StorageFileName { get; private set; } = "";

        // ─────────────────────────────────────────────────────────────────
        // Constructor
        // ─────────────────────────────────────────────────────────────────

        public DashboardManager(IServiceProvider provider)
            : this(provider, SaveDelay)
        {
        }

        /// <summary>
        /// If a hook is null, the class falls back to taking the snapshot on the dispatcher or
        /// writing the file itself.
        /// </summary>
        internal DashboardManager(
            IServiceProvider provider,
            TimeSpan saveDelay,
            Func<Task<List<DashboardInfo>>>? captureSnapshot = null,
            Func<List<DashboardInfo>, CancellationToken, Task>? writeSnapshot = null
        )
        {
            _provider      = provider;
            _saveDelay     = saveDelay;
            _captureSnapshot = captureSnapshot;
            _writeSnapshot = writeSnapshot;
            // A read-only view over the same collection, so Add and Remove notifications reach
            // users of Dashboards while only this class can change the list.
            _readOnlyItems = new ReadOnlyObservableCollection<DashboardInfo>(_dashboards);
        }

        public ReadOnlyObservableCollection<DashboardInfo> Dashboards => _readOnlyItems;

        // ─────────────────────────────────────────────────────────────────
        // Initialisation
        // ─────────────────────────────────────────────────────────────────

        /// <summary>
        /// Loads dashboards from the storage file, adds the portfolio dashboard where needed,
        /// and saves when anything changed.
        /// </summary>
        public async Task InitialiseAsync(string storageFolderPath, string storageFileName)
        {
            StorageFileName     = storageFileName;
            _storageFolderPath  = storageFolderPath;
            // For example, "Layouts" and "dashboards.json" combine into "Layouts/dashboards.json",
            // using the platform's path separator.
            _storageFilePath    = Path.Combine(storageFolderPath, storageFileName);

            try
            {
                string? directory = Path.GetDirectoryName(_storageFilePath);
                // A bare file name has an empty directory part, so no folder is created for it.
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                bool shouldSave = false;

                if (File.Exists(_storageFilePath))
                {
                    DockSerializer serializer = new(_provider);
                    (List<DashboardInfo>? dashboards, bool shouldDeleteLegacyFile) =
                        await LoadDashboardDataAsync(serializer);

                    // Clearing first means running initialisation again never duplicates entries;
                    // this only happens when a file exists.
                    _dashboards.Clear();

                    if (dashboards is not null)
                    {
                        bool migratedLegacyInstrumentLinkDashboards = false;

                        foreach (DashboardInfo dashboard in dashboards)
                        {
                            // The converted record keeps the layout id, the template fields and
                            // the title, so per-layout files and template links still match.
                            if (dashboard is UserDashboardInfo legacyDashboard)
                            {
                                InstrumentLinkDashboardInfo migratedDashboard = new()
                                {
                                    LayoutId = legacyDashboard.LayoutId,
                                    TemplateLayoutId = legacyDashboard.TemplateLayoutId,
                                    IsLayoutDivergedFromTemplate = legacyDashboard.IsLayoutDivergedFromTemplate,
                                    Title = legacyDashboard.Title
                                };
                                _dashboards.Add(migratedDashboard);
                                migratedLegacyInstrumentLinkDashboards = true;
                            }
                            else
                            {
                                _dashboards.Add(dashboard);
                            }
                        }

                        // Saving rewrites the file in the current format, so the conversions and
                        // JSON rewrites are not needed on the next start.
                        shouldSave = migratedLegacyInstrumentLinkDashboards || shouldDeleteLegacyFile;

                        // The flag is true only when the third load attempt succeeded. Deleting
                        // the file before saving makes WriteAtomicallyAsync take the File.Move
                        // branch, so no .bak copy is made of the old content.
                        if (shouldDeleteLegacyFile && File.Exists(_storageFilePath))
                            File.Delete(_storageFilePath);
                    }

                    // Restore the portfolio dashboard when its saved layout file exists.
                    if (HasSavedPortfolioLayout() && AddPortfolioDashboardIfMissing())
                        shouldSave = true;
                }
                else
                {
                    // Create default portfolio dashboard
                    AddPortfolioDashboardIfMissing();
                    // With no file yet, a save always follows, so the next start finds one.
                    shouldSave = true;
                }

                if (shouldSave)
                    await SaveAsync();
            }
            catch (Exception exception)
            {
                // Corrupt or inaccessible file: the error is logged, and the start goes on with the
                // dashboards read so far, if any.
                await GlobalServices.Logger.Error(exception, nameof(InitialiseAsync));
            }
        }

        /// <summary>
        /// Returns without writing when the portfolio dashboard is already in the list.
        /// </summary>
        public async Task EnsurePortfolioDashboardAsync()
        {
            if (!AddPortfolioDashboardIfMissing())
                return;

            await SaveAsync();
        }

        /// <summary>
        /// Returns true only when it adds the entry. Without a saved layout file, the entry points
        /// at the portfolio template and counts as not diverged. With a saved file, it has no
        /// template and is marked diverged.
        /// </summary>
        private bool AddPortfolioDashboardIfMissing()
        {
            if (_dashboards.Any(dashboard => dashboard.LayoutId == DefaultPortfolioDashboardId))
                return false;

            bool hasSavedLayout = HasSavedPortfolioLayout();

            _dashboards.Add(new InstrumentLinkDashboardInfo
            {
                LayoutId = DefaultPortfolioDashboardId,
                TemplateLayoutId = hasSavedLayout
                    ? null
                    : InstrumentLinkDashboardTemplates.PortfolioId,
                IsLayoutDivergedFromTemplate = hasSavedLayout,
                Title = "Portfolio Dashboard"
            });
            return true;
        }

        private bool HasSavedPortfolioLayout()
        {
            // This is the same "{LayoutId}.json" naming that RemoveAsync uses when it deletes a
            // layout file.
            string layoutPath = Path.Combine(_storageFolderPath, $"{DefaultPortfolioDashboardId}.json");
            return File.Exists(layoutPath);
        }

        /// <summary>
        /// Reads and deserialises dashboard data from the storage file.
        /// </summary>
        private async Task<(List<DashboardInfo>? dashboards, bool shouldDeleteLegacyFile)> LoadDashboardDataAsync(DockSerializer serializer)
        {
            string json = await File.ReadAllTextAsync(_storageFilePath);

            string originalJson = json;
            // First attempt uses the text as stored. A non-null result ends the search, and no
            // migration is flagged.
            List<DashboardInfo>? dashboards = serializer.Deserialize<List<DashboardInfo>>(json);
            if (dashboards is not null)
                return (dashboards, false);

            // Second attempt shortens a namespace prefix in the type names. It is tried only when
            // the replacement changed the text, and success still reports no migration, so the
            // file is not rewritten for this alone.
            string migratedJson = json.Replace("MITEVEX.ViewModels.ViewModels.Dock.", "MITEVEX.ViewModels.Dock.");
            if (migratedJson != json)
            {
                dashboards = serializer.Deserialize<List<DashboardInfo>>(migratedJson);
                if (dashboards is not null)
                    return (dashboards, false);
            }

            bool shouldMigrate = false;
            // Third attempt parses the text into a JObject and prints it again as indented JSON.
            // The replacements below then rewrite type names and the LayoutId shape, matching that
            // printed layout exactly, including its line breaks and indentation.
            string denaturedJson = Newtonsoft.Json.Linq.JObject.Load(new Newtonsoft.Json.JsonTextReader(new StringReader(json))).ToString()
                .Replace("MITEVEX.ViewModels.ViewModels.Dock.UserDashboardInfo", "MITEVEX.ViewModels.ViewModels.Dashboards.UserDashboardInfo")
                .Replace("\"LayoutId\": {\r\n    \"Target\": {\r\n      \"Value\": \"", "\"LayoutId\": \"", StringComparison.Ordinal)
                .Replace("\"UserDashboardInfo\",\r\n          \"_\"", $"{nameof(UserDashboardInfo)}\"", StringComparison.Ordinal)
                .Replace("\"ViewModelBase\",\r\n          \"_\"", $"{nameof(DashboardInfo)}\"", StringComparison.Ordinal);

            // Reprinting alone usually changes the text, so this check skips the third attempt
            // mainly when nothing differs at all.
            if (denaturedJson != originalJson)
            {
                dashboards = serializer.Deserialize<List<DashboardInfo>>(denaturedJson);
                // Only a successful third attempt asks the caller to save and delete the old file.
                shouldMigrate = dashboards is not null;
            }

            // May return (null, false). InitialiseAsync then leaves the list empty and saves only
            // if the portfolio dashboard gets added.
            return (dashboards, shouldMigrate);
        }

        // ─────────────────────────────────────────────────────────────────
        // Public API
        // ─────────────────────────────────────────────────────────────────

        public T? GetDashboardInfo<T>(Guid layoutId) where T : DashboardInfo
            => _dashboards.OfType<T>().FirstOrDefault(x => x.LayoutId == layoutId);

        /// <summary>
        /// Changes memory only. Callers save separately, as the AddNew methods do.
        /// </summary>
        public void Add(DashboardInfo dashboardInfo) => _dashboards.Add(dashboardInfo);

        /// <summary>
        /// Returns false and touches no file when Remove finds no matching record. The list is
        /// saved before the layout file is deleted.
        /// </summary>
        public async Task<bool> RemoveAsync(DashboardInfo dashboardInfo, CancellationToken cancellationToken = default)
        {
            bool removed = _dashboards.Remove(dashboardInfo);
            if (removed)
            {
                await SaveAsync(cancellationToken);

                // Clean up the per-layout file.
                string layoutPath = Path.Combine(_storageFolderPath, $"{dashboardInfo.LayoutId}.json");
                if (File.Exists(layoutPath))
                    File.Delete(layoutPath);
            }
            return removed;
        }

        public async Task SaveAsync(CancellationToken cancellationToken = default)
        {
            // Same as FlushAsync: waits for any queued save, then writes at once.
            await FlushAsync(cancellationToken);
        }

        /// <summary>
        /// Each call cancels the pending delayed save and starts a new one that first waits for the
        /// previous save. With the default 1 s delay, calls 0.3 s apart produce one write 1 s after
        /// the last call. After shutdown has begun, calls are ignored.
        /// </summary>
        public void QueueSave()
        {
            lock (_queuedSaveGate)
            {
                if (_shutdownTask is not null)
                    return;

                _queuedSaveCancellation?.Cancel();

                CancellationTokenSource cancellation = new();
                _queuedSaveCancellation = cancellation;
                // A save that is still running is chained, so a new write never starts before it
                // ends. A finished one is replaced by an already completed task.
                Task previousSaveTask = _queuedSaveTask.IsCompleted ? Task.CompletedTask : _queuedSaveTask;
                _queuedSaveTask = SaveAfterDelayAsync(previousSaveTask, cancellation);
            }
        }

        public async Task FlushAsync(CancellationToken cancellationToken = default)
        {
            Task previousSaveTask;
            lock (_queuedSaveGate)
            {
                // The pending delayed save sees its cancellation and skips its write. This method
                // then waits for it and writes a fresh snapshot itself, so pending changes land
                // exactly once.
                _queuedSaveCancellation?.Cancel();
                _queuedSaveCancellation = null;
                previousSaveTask = _queuedSaveTask;
            }

            // Delayed saves log their own failures instead of throwing, so this wait does not
            // rethrow an earlier failed write.
            await previousSaveTask.ConfigureAwait(false);
            // Unlike the queued path, failures here reach the caller.
            await SaveCoreAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The first call creates the shutdown task inside the lock, and every later call returns
        /// that same task, ignoring its own token. The final write therefore happens once.
        /// </summary>
        public Task ShutdownAsync(CancellationToken cancellationToken = default)
        {
            lock (_queuedSaveGate)
            {
                _shutdownTask ??= ShutdownCoreAsync(cancellationToken);
                return _shutdownTask;
            }
        }

        private async Task ShutdownCoreAsync(CancellationToken cancellationToken)
        {
            Task queuedSaveTask;
            lock (_queuedSaveGate)
            {
                _queuedSaveCancellation?.Cancel();
                _queuedSaveCancellation = null;
                queuedSaveTask = _queuedSaveTask;
            }

            // The snapshot is taken first and written only after the queued save has finished, so
            // the shutdown write is the last one.
            List<DashboardInfo> snapshot = await CaptureSnapshotAsync();
            await queuedSaveTask.ConfigureAwait(false);
            await SaveSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(false);
        }

        private async Task SaveAfterDelayAsync(Task previousSaveTask, CancellationTokenSource cancellation)
        {
            bool shouldSave = false;

            try
            {
                try
                {
                    // Only a cancellation from this save's own source is swallowed; shouldSave
                    // then stays false.
                    await Task.Delay(_saveDelay, cancellation.Token).ConfigureAwait(false);
                    shouldSave = true;
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                }

                // Waits for the earlier save even when cancelled, so this task ends only after
                // every earlier save has ended.
                await previousSaveTask.ConfigureAwait(false);
                // Cancellation is checked again after the wait, so a QueueSave, FlushAsync or
                // ShutdownAsync call made during it makes this save skip its write.
                if (shouldSave && !cancellation.IsCancellationRequested)
                    await SaveCoreAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Failures are logged rather than thrown, so awaiting the chain elsewhere never
                // faults.
                await GlobalServices.Logger.Error(exception, nameof(SaveAfterDelayAsync));
            }
            finally
            {
                lock (_queuedSaveGate)
                {
                    // A newer QueueSave may already have stored its own source, so the field is
                    // cleared only if it still holds this one. This also means no later call
                    // cancels a source that is about to be disposed.
                    if (ReferenceEquals(_queuedSaveCancellation, cancellation))
                        _queuedSaveCancellation = null;
                }

                cancellation.Dispose();
            }
        }

        private async Task SaveCoreAsync(CancellationToken cancellationToken)
        {
            List<DashboardInfo> snapshot = await CaptureSnapshotAsync();
            await SaveSnapshotAsync(snapshot, cancellationToken).ConfigureAwait(false);
        }

        private async Task SaveSnapshotAsync(
            List<DashboardInfo> snapshot,
            CancellationToken cancellationToken)
        {
            // If the wait is cancelled, the snapshot that was taken is simply not written.
            await _saveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The hook replaces the whole disk path, so directory creation, serialisation and
                // the atomic write are all skipped.
                if (_writeSnapshot is not null)
                {
                    await _writeSnapshot(snapshot, cancellationToken).ConfigureAwait(false);
                    return;
                }

                string? directory = Path.GetDirectoryName(_storageFilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                    Directory.CreateDirectory(directory);

                // Serialisation runs on the thread pool. It works on the cloned snapshot, never on
                // the live collection.
                string serialized = await Task.Run(
                    () => new DockSerializer(_provider).Serialize(snapshot),
                    cancellationToken).ConfigureAwait(false);
                await WriteAtomicallyAsync(_storageFilePath, serialized, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _saveGate.Release();
            }
        }

        /// <summary>
        /// Copies are made on the dispatcher thread: directly when the caller is already on it,
        /// otherwise through InvokeAsync. The cloned list can then be used from any thread.
        /// </summary>
        private async Task<List<DashboardInfo>> CaptureSnapshotAsync()
        {
            if (_captureSnapshot is not null)
                return await _captureSnapshot().ConfigureAwait(false);

            if (PlatformServices.Dispatcher.CheckAccess())
                return CreateSnapshot();

            return await PlatformServices.Dispatcher.InvokeAsync(CreateSnapshot);
        }

        private List<DashboardInfo> CreateSnapshot()
            => _dashboards.Select(CloneDashboardInfo).ToList();

        /// <summary>
        /// Copies each record field by field into a new instance, including every
        /// ColorSelectionInfo, so edits to live records cannot change a snapshot while it is being
        /// written. Any other DashboardInfo subclass throws NotSupportedException and fails the
        /// whole save, so a new dashboard kind needs a case here.
        /// </summary>
        private static DashboardInfo CloneDashboardInfo(DashboardInfo dashboard)
        {
            DashboardInfo clone = dashboard switch
            {
                DmaDashboardInfo dmaDashboard => new DmaDashboardInfo
                {
                    SymbolSW = dmaDashboard.SymbolSW,
                    ExchangeName = dmaDashboard.ExchangeName,
                    ApiKeyUniqueId = dmaDashboard.ApiKeyUniqueId
                },
                InstrumentLinkDashboardInfo instrumentLinkDashboard => new InstrumentLinkDashboardInfo
                {
                    Title = instrumentLinkDashboard.Title,
                    HideInstrumentsInWidgets = instrumentLinkDashboard.HideInstrumentsInWidgets,
                    Selections = instrumentLinkDashboard.Selections.ToDictionary(
                        pair => pair.Key,
                        pair => new ColorSelectionInfo
                        {
                            Symbol = pair.Value.Symbol,
                            Exchange = pair.Value.Exchange,
                            ApiKey = pair.Value.ApiKey
                        })
                },
                UserDashboardInfo userDashboard => new UserDashboardInfo
                {
                    Title = userDashboard.Title
                },
                _ => throw new NotSupportedException($"Unsupported dashboard info type: {dashboard.GetType().FullName}")
            };

            // The base-class fields are copied here once for every kind.
            clone.LayoutId = dashboard.LayoutId;
            clone.TemplateLayoutId = dashboard.TemplateLayoutId;
            clone.IsLayoutDivergedFromTemplate = dashboard.IsLayoutDivergedFromTemplate;
            clone.IsActive = dashboard.IsActive;
            return clone;
        }

        /// <summary>
        /// The full text is first written to "path.tmp", so a failed write leaves the existing file
        /// untouched. If the target exists, File.Replace swaps the new file in and keeps the old
        /// content as "path.bak"; otherwise the temp file is moved into place. The finally block
        /// removes a leftover temp file, such as "dashboards.json.tmp" after a cancelled write.
        /// </summary>
        private static async Task WriteAtomicallyAsync(
            string path,
            string json,
            CancellationToken cancellationToken)
        {
            string temporaryPath = path + ".tmp";
            string backupPath = path + ".bak";

            try
            {
                await File.WriteAllTextAsync(temporaryPath, json, cancellationToken).ConfigureAwait(false);
                if (File.Exists(path))
                {
                    File.Replace(temporaryPath, path, backupPath, ignoreMetadataErrors: true);
                    return;
                }

                File.Move(temporaryPath, path);
            }
            finally
            {
                if (File.Exists(temporaryPath))
                    File.Delete(temporaryPath);
            }
        }

        /// <summary>
        /// Waits for the shutdown write before disposing the semaphore, so no write still holds it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_isDisposed)
                return;

            await ShutdownAsync().ConfigureAwait(false);
            _saveGate.Dispose();
            _isDisposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Does not wait and does not write. It cancels a pending delayed save, and disposes the
        /// semaphore only when a shutdown has already completed successfully.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            lock (_queuedSaveGate)
            {
                _queuedSaveCancellation?.Cancel();
                _queuedSaveCancellation = null;
            }

            if (_shutdownTask?.IsCompletedSuccessfully == true)
                _saveGate.Dispose();

            _isDisposed = true;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Adds the record, creates a DMA view model from the container with the same values and
        /// layout id, opens it as a tab in the document's root dock, and saves the list that now
        /// includes the new entry.
        /// </summary>
        public async Task AddNewDMADashBoard(ITabManager tabManager, string symbolSW, ExchangeName exchangeName, string apiKeyUniqueId, DocumentViewModel documentViewModel)
        {
            DmaDashboardInfo dashboardInfo = new()
            {
                SymbolSW = symbolSW,
                ExchangeName = exchangeName,
                ApiKeyUniqueId = apiKeyUniqueId
            };

            Add(dashboardInfo);

            DMAViewModel dmaViewModel = _provider.GetRequiredService<DMAViewModel>();
            dmaViewModel.ExchangeName = dashboardInfo.ExchangeName;
            dmaViewModel.ApiKeyUniqueId = dashboardInfo.ApiKeyUniqueId;
            dmaViewModel.SymbolSW = dashboardInfo.SymbolSW;
            dmaViewModel.SetLayoutId(dashboardInfo.LayoutId);

            Dock.Model.Controls.IRootDock rootDock = tabManager.GetRootDock(documentViewModel);
            tabManager.AddTab(rootDock, dmaViewModel);

            await SaveAsync();
        }

        /// <summary>
        /// Works the same way as the DMA variant, but for an instrument-link dashboard that carries
        /// only a title.
        /// </summary>
        public async Task AddNewLinkDashboard(ITabManager tabManager, string title, DocumentViewModel documentViewModel)
        {
            InstrumentLinkDashboardInfo dashboardInfo = new()
            {
                Title = title
            };

            Add(dashboardInfo);

            InstrumentLinkDashboardViewModel linkDashboardViewModel = _provider.GetRequiredService<InstrumentLinkDashboardViewModel>();
            linkDashboardViewModel.Title = dashboardInfo.Title;
            linkDashboardViewModel.SetLayoutId(dashboardInfo.LayoutId);

            Dock.Model.Controls.IRootDock rootDock = tabManager.GetRootDock(documentViewModel);
            tabManager.AddTab(rootDock, linkDashboardViewModel);

            await SaveAsync();
        }
    }
}
