using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Microsoft.Extensions.Logging;
using TEMImage.Features.LupusInversion.Domain.Entities;
using TEMImage.Features.LupusInversion.Domain.Interface;
using TEMImage.Features.LupusInversion.Domain.UseCases.Interfaces;
using TEMImage.Features.LupusInversion.Domain.ValueObjects;
using TEMImage.Features.LupusInversion.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Events.Events.LupusInversion;
using TEMImage.Shared.Events.Interfaces;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.LupusInversion.Infrastructure;

/// <summary>
/// Owns the in-memory view of inversion runs for the currently selected database, keyed by
/// inversion id. Every per-run dictionary below uses the same id, and a run counts as active only
/// while its state and process entries agree.
/// </summary>
public class InversionJobManager : IInversionJobManager
{
    private readonly ILupusInversionRepository _repository;

    /// <summary>
    /// These maps are swapped wholesale by a reload, so a reader may hold the old instance while a
    /// new one is published. Writes made to the old instance during a reload are lost with it.
    /// </summary>
    private ConcurrentDictionary<long, InversionRun> _inversionRuns = new();
    private ConcurrentDictionary<long, Task> _monitorTasks = new();
    private ConcurrentDictionary<long, CancellationTokenSource> _cancellationTokens = new();
    private ConcurrentDictionary<long, IInversionProcess> _processes = new();
    private ConcurrentDictionary<long, InversionRunState> _processStates = new();
    /// <summary>
    /// Holds the sections a run was started from, kept apart from the run row so a reload that
    /// returns a row without sections can still restore them.
    /// </summary>
    private ConcurrentDictionary<long, List<TEMImage.Shared.Types.PlotSection>> _sectionLists = new();

    /// <summary>
    /// How many failed inversions keep their files on disk for diagnosis.
    /// </summary>
    private const int MaxRetainedFailedRuns = 3;

    // Dedup for the purge of failed inversions found in the database.
    private readonly ConcurrentDictionary<long, byte> _failedInversionPurgeIds = new();

    // Cancelling a running inversion kills its process and returns immediately, so the
    // completion write may still be in flight. Completion tasks are tracked per inversion
    // so a database switch can wait for that write to settle first.
    private readonly ConcurrentDictionary<long, Task> _completionTasks = new();

    // Background purge writes in flight, observed on database switch so they
    // settle against the old connection before it is released.
    private readonly ConcurrentDictionary<Task, byte> _pendingWrites = new();

    /// <summary>
    /// The database the run records in memory belong to. Guards against duplicate notifications.
    /// </summary>
    private string? _currentConnectionString;

    /// <summary>
    /// Incremented for every database switch so background work bounds its repository calls to the selection it captured.
    /// </summary>
    private long _databaseGeneration;
    /// <summary>
    /// Dependencies are injected once and never replaced, so handlers subscribed in the constructor
    /// can rely on them.
    /// </summary>
    private readonly ICreateInversionUseCase _createInversionUseCase;
    private readonly InversionMonitor _inversionMonitor;
    private readonly IDialog<StatusDialogInfo> _statusDialog;
    private readonly ILogger<InversionJobManager> _logger;
    private readonly IInversionPaths _inversionPaths;
    private readonly ILoadInversionResultsUseCase _loadInversionUseCase;
    private readonly ISettingReader<LupusInversionSettings> _settings;
    private readonly IEventSystem _eventSystem;

    public InversionJobManager(ILupusInversionRepository repository,
        ICreateInversionUseCase createInversionUseCase,
        InversionMonitor inversionMonitor,
        IDialog<StatusDialogInfo> statusDialog,
        ILogger<InversionJobManager> logger,
        IInversionPaths inversionPaths,
        ILoadInversionResultsUseCase loadInversionUseCase,
        ISettingReader<LupusInversionSettings> settings,
        IEventSystem eventSystem)
    {
        _repository = repository;
        // Subscribes before the remaining fields are assigned, so a notification delivered during
        // construction would find the other dependencies still null.
        _repository.SubscribeToInversionRunChanges(PopulateInversionRuns);
        _createInversionUseCase = createInversionUseCase;
        _inversionMonitor = inversionMonitor;
        _statusDialog = statusDialog;
        _logger = logger;
        _inversionPaths = inversionPaths;
        _loadInversionUseCase = loadInversionUseCase;
        _settings = settings;
        _eventSystem = eventSystem;
        // Subscribed last, after every field it clears has been set.
        _repository.SubscribeToDatabaseChanged(OnInversionDatabaseChanged);
    }

    /// <summary>
    /// Reloads run rows from the database, preserving the entries of active runs the
    /// query did not return yet. Runs still believed to be active that the database
    /// reports as terminal get their finish events raised.
    /// Failed runs are never rebuilt: they are queued for removal from the database.
    /// The database can switch while the reload awaits the repository, so a reload that finds
    /// the generation moved is discarded rather than published.
    /// </summary>
    private void PopulateInversionRuns()
    {
        // Captures the generation before the blocking read, so the check below can tell whether a
        // database switch happened during it.
        var reloadedDatabase = Interlocked.Read(ref _databaseGeneration);

        // Blocks the calling thread until the repository returns. ConfigureAwait(false) keeps the
        // continuation off a captured context, which avoids deadlocking when this is called on the
        // UI thread.
        var allRows = _repository.GetAllInversionRunsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        if (Interlocked.Read(ref _databaseGeneration) != reloadedDatabase)
        {
            _logger.LogDebug("Discarding inversion-run reload: the database changed while it was loading");
            return;
        }

        // Failed rows are taken out before the maps are built, so a failed run never reappears in
        // the list and is only handed to the purge.
        var failedRows = allRows.Where(run => run.State == InversionRunState.Failed).ToList();
        if (failedRows.Count > 0)
        {
            allRows = allRows.Where(run => run.State != InversionRunState.Failed).ToList();
            QueueFailedInversionPurge(failedRows);
        }

        // ToDictionary throws on a duplicate InversionId, so the query must return at most one row
        // per run.
        var merged = new ConcurrentDictionary<long, InversionRun>(allRows.ToDictionary(r => r.InversionId, r => r));
        var mergedStates = new ConcurrentDictionary<long, InversionRunState>(allRows.ToDictionary(r => r.InversionId, r => r.State));

        // Raises finish events only for runs this process still believes are active and that the
        // database now reports as Cancelled, Failed or Finished. Runs already marked Finished in
        // memory are skipped, so their events are not raised twice.
        foreach (var row in allRows)
        {
            if (!_processStates.TryGetValue(row.InversionId, out var current) || current == InversionRunState.Finished)
                continue;
            if (!IsTerminalState(row.State))
                continue;

            _eventSystem.Raise(new InversionProgressEvent(row.InversionId, ProcessState.Finished, null, null, null));
            // Prefers the live section list because the reloaded row can come back without
            // sections.
            var orphanSections = _sectionLists.TryGetValue(row.InversionId, out var liveSections)
                ? liveSections
                : row.Sections.ToList();
            _eventSystem.Raise(new InversionCompletedEvent(row.InversionId, row.ProjectId, orphanSections, row.InversionName));
        }

        // Active runs the query missed (the row insert is still committing) keep their
        // entries so they still appear in the monitor once the next cycle confirms them
        foreach (var (id, existing) in _inversionRuns)
        {
            // Only runs with a registered process are kept. An entry with no process and no row is
            // dropped here, not preserved.
            if (_processes.ContainsKey(id) && !merged.ContainsKey(id))
            {
                merged.TryAdd(id, existing);
                if (_processStates.TryGetValue(id, out var existingState))
                    mergedStates.TryAdd(id, existingState);
            }
        }

        // Runs whose reloaded row came back without sections keep the sections
        // known in memory, either from the live section list or the previous entry.
        foreach (var (id, merged_run) in merged)
        {
            // A row that already has sections wins over the in-memory copies.
            if (merged_run.Sections is { Count: > 0 })
                continue;

            IList<PlotSection>? sections = null;
            if (_sectionLists.TryGetValue(id, out var live))
                sections = live;
            else if (_inversionRuns.TryGetValue(id, out var previous) && previous.Sections is { Count: > 0 })
                sections = previous.Sections;

            if (sections is { Count: > 0 })
            {
                // Rebuilt rather than mutated because the run's properties are init-only.
                // RunFolderPath is not copied here, so it falls back to its default.
                merged[id] = new InversionRun
                {
                    InversionId = merged_run.InversionId,
                    InversionName = merged_run.InversionName,
                    ProjectId = merged_run.ProjectId,
                    ProjectName = merged_run.ProjectName,
                    Sections = sections,
                    State = merged_run.State,
                    StartTime = merged_run.StartTime,
                    FinishedAt = merged_run.FinishedAt,
                    InputFilePath = merged_run.InputFilePath,
                    OutputFilePath = merged_run.OutputFilePath,
                    MaximumIterations = merged_run.MaximumIterations,
                    ErrorMessage = merged_run.ErrorMessage,
                    SortOrder = merged_run.SortOrder,
                };
            }
        }

        // The two maps are assigned one after the other, not atomically, so a concurrent reader
        // can briefly see the new runs with the old states.
        _inversionRuns = merged;
        _processStates = mergedStates;
    }

    /// <summary>
    /// Clears the previous database's runs. Redundant notifications (the same connection
    /// string delivered again) are ignored. In-flight monitors, completion writes and
    /// cancellations are runtime state bound to the old database and are dropped too.
    /// </summary>
    private void OnInversionDatabaseChanged(string connectionString)
    {
        // Ordinal comparison, so connection strings that differ only in case count as different
        // databases and trigger a full reset.
        if (string.Equals(connectionString, _currentConnectionString, StringComparison.Ordinal))
            return;

        _currentConnectionString = connectionString;
        // Bumped before any state is cleared, so background work that checks the generation sees
        // the switch before it can touch the cleared maps.
        Interlocked.Increment(ref _databaseGeneration);

        // Cancel the monitors first so they stop before their state is cleared.
        foreach (var cancellation in _cancellationTokens.Values)
        {
            // Each source is cancelled and disposed here, and the map is cleared below. A later
            // StopMonitorAsync or CancelJobAsync for the same id therefore finds no source.
            try
            {
                cancellation.Cancel();
                cancellation.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Disposed by the monitor's own cleanup.
            }
        }

        // Tasks that are still running are not awaited here. Their own generation checks stop them
        // from writing into the new database.
        _inversionRuns.Clear();
        _processStates.Clear();
        _processes.Clear();
        _monitorTasks.Clear();
        _cancellationTokens.Clear();
        _sectionLists.Clear();
        _completionTasks.Clear();
        _failedInversionPurgeIds.Clear();
        // Also drops the monitor's progress cache, so the new database starts with no iteration
        // data.
        _inversionMonitor.ClearAll();
    }

    /// <summary>
    /// Starts a brand-new inversion for the given project from the provided plot
    /// sections with the given settings.
    ///
    /// The inversion is prepared on a background thread and the resulting
    /// <see cref="InversionRun"/> is registered with the manager so the monitor can pick it up.
    /// </summary>
    public async Task StartNewInversion(
        long projectId,
        string inversionName,
        IList<PlotSection> sections,
        ILupusRunSettings settings,
        CancellationToken ct = default)
    {
        // The elapsed time is sampled at three points to split the startup latency logged below:
        // preparation, process start and window opening.
        var startupTimer = Stopwatch.StartNew();
        // Captured before the long preparation step, so a database switch during preparation makes
        // the completion skip loading results into the new database.
        var databaseAtStart = Interlocked.Read(ref _databaseGeneration);
        // Copied once, so the caller's list can change without affecting the run, and the same
        // copy is kept as the live section list.
        var sectionList = sections.ToList();
        // Preparation writes input files and a database row, so it runs off the calling thread.
        // The token cancels both the preparation and the scheduling of the task.
        var (inversionRun, process) = await Task.Run(
            () => _createInversionUseCase.CreateInversionFromSection(projectId, sectionList, settings, inversionName, ct), ct);
        var preparedMs = startupTimer.ElapsedMilliseconds;
        var inversionId = inversionRun.InversionId;

        // Registered before the process starts, so a failed start can still find the run and its
        // process while discarding it.
        _inversionRuns[inversionRun.InversionId] = inversionRun;
        _sectionLists.TryAdd(inversionRun.InversionId, sectionList);
        _processes.TryAdd(inversionRun.InversionId, process);
        // None together with a registered process already counts as active in IsActiveRun.
        _processStates.TryAdd(inversionRun.InversionId, InversionRunState.None);
        // A dedicated source rather than ct, so the monitor can be stopped on its own without
        // cancelling the caller.
        _cancellationTokens.TryAdd(inversionRun.InversionId, new CancellationTokenSource());

        // On a false start the run has already been discarded and removed from the maps. Nothing
        // below may run for it.
        if (!await TryStartProcessAsync(inversionRun))
            return;

        _logger.LogInformation(
            "Started inversion process for run {InversionId} ({InversionName}); input {InputPath}, output {OutputPath}",
            inversionRun.InversionId, inversionRun.InversionName, inversionRun.InputFilePath, inversionRun.OutputFilePath);
        // Set before the monitor starts, so the list shows Running even before the log file
        // appears.
        MarkStarted(inversionRun);

        // Looks the source up again instead of reusing a local. If a database switch cleared the
        // map in between, this indexer throws KeyNotFoundException.
        _monitorTasks[inversionRun.InversionId] = _inversionMonitor.MonitorAsync(
            inversionRun, OnFirstIterationLog, _cancellationTokens[inversionId].Token);
        var showStartMs = startupTimer.ElapsedMilliseconds;

        // Not awaited: the dialog task stays pending until the window closes, and the monitoring
        // below must not wait for that.
        _ = ShowJobStatusBestEffortAsync(inversionRun.InversionId);
        _logger.LogInformation(
            "Showed the status window of inversion {InversionId} {ElapsedMs} ms after Start inversion was pressed: prepared in {PreparedMs} ms, started the process in {StartMs} ms, opened the window in {ShowMs} ms",
            inversionId, startupTimer.ElapsedMilliseconds, preparedMs, showStartMs - preparedMs, startupTimer.ElapsedMilliseconds - showStartMs);
        InversionListChanged?.Invoke(this, EventArgs.Empty);

        // Attached after the task has been stored. A monitor that has already faulted still gets
        // its continuation.
        _monitorTasks[inversionRun.InversionId].ContinueWith(task => OnMonitorEnds(task, inversionRun));
        // Unlike the rerun path, this waits on the process without a token, so cancelling the
        // monitor does not end this wait.
        TrackCompletion(inversionId, _processes[inversionRun.InversionId].WaitForExitAsync(),
            inversionRun, databaseAtStart);
    }

    /// <summary>
    /// Re-runs an existing inversion: the run is recreated from the stored one and
    /// its process is started again.
    /// </summary>
    public async Task RerunInversionWithId(long runId)
    {
        // Same generation capture as in StartNewInversion, so a rerun that finishes after a
        // database switch does not store results into the new database.
        var databaseAtStart = Interlocked.Read(ref _databaseGeneration);
        var (inversionRun, process) = await Task.Run(() => _createInversionUseCase.CreateInversionFromExisting(runId));

        var cancellationTokenSource = new CancellationTokenSource();
        _inversionRuns[inversionRun.InversionId] = inversionRun;
        // TryAdd keeps any source already registered under this id. The monitor below then uses
        // that registered source, not this local one.
        _cancellationTokens.TryAdd(inversionRun.InversionId, cancellationTokenSource);
        _processes.TryAdd(inversionRun.InversionId, process);
        _processStates.TryAdd(inversionRun.InversionId, InversionRunState.None);

        if (!await TryStartProcessAsync(inversionRun))
            return;

        _logger.LogInformation(
            "Started rerun process for inversion {InversionId} ({InversionName}); input {InputPath}, output {OutputPath}",
            inversionRun.InversionId, inversionRun.InversionName, inversionRun.InputFilePath, inversionRun.OutputFilePath);
        MarkStarted(inversionRun);

        _monitorTasks[inversionRun.InversionId] = _inversionMonitor.MonitorAsync(
            inversionRun, OnFirstIterationLog, _cancellationTokens[inversionRun.InversionId].Token);

        _ = ShowJobStatusBestEffortAsync(inversionRun.InversionId);

        InversionListChanged?.Invoke(this, EventArgs.Empty);

        _monitorTasks[inversionRun.InversionId].ContinueWith(task => OnMonitorEnds(task, inversionRun));
        // The wait is bound to the local source. Cancelling it ends the wait as cancelled, and the
        // completion then still runs with a cancelled task.
        TrackCompletion(inversionRun.InversionId,
            _processes[inversionRun.InversionId].WaitForExitAsync(cancellationTokenSource.Token),
            inversionRun, databaseAtStart);
    }

    /// <summary>
    /// Starts a run's prepared process. A run whose process could not even be
    /// started never reaches a terminal state of its own, so its row and files
    /// would otherwise linger forever as a permanent "running" entry.
    /// </summary>
    private async Task<bool> TryStartProcessAsync(InversionRun run)
    {
        // Process.Start returns false when no new process was started; exceptions are handled
        // separately below.
        bool started;
        try
        {
            started = _processes[run.InversionId].Start();
        }
        catch (Exception)
        {
            try
            {
                // Cleanup runs before the exception is rethrown, so the caller still sees the
                // original start failure. A cleanup failure is only logged, so it cannot mask that
                // failure.
                await DiscardFailedInversionAsync(run, "The inversion engine could not be started.");
            }
            catch (Exception cleanupException)
            {
                _logger.LogError(cleanupException,
                    "Failed to discard inversion {InversionId} after its engine could not start", run.InversionId);
            }
            // A bare throw keeps the original stack trace.
            throw;
        }

        if (!started)
            await DiscardFailedInversionAsync(run, "Failed to start the inversion process.");

        return started;
    }

    /// <summary>
    /// Adds the task and removes it when it completes, so the set only ever holds writes still in
    /// flight for a database switch to wait on.
    /// </summary>
    private void TrackPendingWrite(Task write)
    {
        _pendingWrites[write] = 0;
        write.ContinueWith(completed => _pendingWrites.TryRemove(completed, out _));
    }

    private void TrackCompletion(long inversionId, Task processWait, InversionRun inversionRun, long databaseGeneration)
    {
        // Unwrap turns the nested task into one that completes only after the async handler
        // finishes, not when it merely starts.
        var completion = processWait.ContinueWith(task => OnProcessEndGuarded(task, inversionRun, databaseGeneration)).Unwrap();
        // The indexer overwrites any earlier entry for the id. The removal continuation below can
        // therefore remove a newer completion for the same id.
        _completionTasks[inversionId] = completion;
        completion.ContinueWith(_ => _completionTasks.TryRemove(inversionId, out _));
    }

    /// <summary>
    /// Process completion runs unobserved on a thread-pool thread, so an exception leaving
    /// <see cref="OnProcessEnd"/> would otherwise vanish silently and strand the run. While the run
    /// is not terminal the failure path below discards it, so the row and files are removed and the
    /// queue redraws.
    /// </summary>
    private async Task OnProcessEndGuarded(Task processWaitTask, InversionRun inversion, long databaseGeneration)
    {
        // Wraps the completion so that no exception escapes; a run whose completion throws can
        // still be discarded below.
        try
        {
            await OnProcessEnd(processWaitTask, inversion, databaseGeneration);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Finishing inversion {InversionId} ({InversionName}) failed",
                inversion.InversionId, inversion.InversionName);

            // A database switch, cancellation, or deletion has since claimed the run: it is dealt
            // with by that path and must not be discarded into the new database or have its row
            // removed a second time.
            if (Interlocked.Read(ref _databaseGeneration) != databaseGeneration
                || !_inversionRuns.ContainsKey(inversion.InversionId))
            {
                return;
            }

            // GetValueOrDefault returns None for a missing id, which is not terminal, so a run
            // with no recorded state is discarded.
            var state = _processStates.GetValueOrDefault(inversion.InversionId);
            if (IsTerminalState(state))
                return;

            try
            {
                await DiscardFailedInversionAsync(inversion, null);
            }
            catch (Exception discardException)
            {
                _logger.LogError(discardException,
                    "Discarding inversion {InversionId} ({InversionName}) after its failure failed",
                    inversion.InversionId, inversion.InversionName);
            }
        }
    }

    /// <summary>
    /// Monitor failures otherwise vanish as an unobserved task. Failures are logged and the
    /// faulted monitor is dropped from the tracked monitors.
    /// </summary>
    private void OnMonitorEnds(Task monitorTask, InversionRun inversion)
    {
        // Only faulted monitors are handled. A cancelled or normally completed monitor leaves its
        // entry for the stop path to remove.
        if (monitorTask.IsFaulted)
        {
            _logger.LogError(monitorTask.Exception, "Inversion monitor for inversion {InversionId} failed",
                inversion.InversionId);

            if (_monitorTasks.ContainsKey(inversion.InversionId))
                _monitorTasks.TryRemove(inversion.InversionId, out _);
        }
    }

    private async Task StopMonitorAsync(long inversionId)
    {
        // Both entries are removed before any await, so two concurrent stops cannot both obtain
        // the same source. The second one finds nulls.
        _cancellationTokens.TryRemove(inversionId, out var cancellationTokenSource);
        _monitorTasks.TryRemove(inversionId, out var monitorTask);

        try
        {
            // A source disposed by a concurrent stop only means this one was already handled.
            if (cancellationTokenSource != null)
            {
                try
                {
                    await cancellationTokenSource.CancelAsync();
                }
                catch (ObjectDisposedException)
                {
                    // Disposed by the monitor's own cleanup; stopping already happened.
                }
            }

            if (monitorTask != null)
            {
                try
                {
                    // Bounded to five seconds so a monitor that hangs cannot block completion or
                    // deletion. After a timeout the monitor may still be running.
                    await monitorTask.WaitAsync(TimeSpan.FromSeconds(5));
                }
                catch (TimeoutException)
                {
                    _logger.LogWarning("Inversion monitor for inversion {InversionId} did not stop within the timeout",
                        inversionId);
                }
                catch (OperationCanceledException)
                {
                    // Stopping is the expected outcome here.
                }
                catch (Exception exception)
                {
                    _logger.LogWarning(exception, "Inversion monitor for inversion {InversionId} faulted while stopping",
                        inversionId);
                }
            }
        }
        finally
        {
            // The source is disposed even when waiting throws. The source was taken out of the map
            // above, so no other path can dispose it again from there.
            cancellationTokenSource?.Dispose();
        }
    }

    private void CleanupJobState(long inversionId)
    {
        // Removed in the run-active check order (runs, states, lists, processes, completions) so a
        // concurrent IsActiveRun check never sees a state without its process.
        _inversionRuns.TryRemove(inversionId, out _);
        // The state is removed before the process, so IsActiveRun sees no state (inactive) rather
        // than None with a process (active).
        _processStates.TryRemove(inversionId, out _);
        _sectionLists.TryRemove(inversionId, out _);
        _processes.TryRemove(inversionId, out _);
        // The removal continuation in TrackCompletion may also remove this entry later; removing
        // an id that is already gone has no effect.
        _completionTasks.TryRemove(inversionId, out _);

        _inversionMonitor.ClearProgress(inversionId);
    }

    /// <summary>
    /// Runs once for each process exit. The guards below let only the first path that claims the
    /// run give it a terminal state.
    /// </summary>
    private async Task OnProcessEnd(Task processWaitTask, InversionRun inversion, long databaseGeneration)
    {
        _logger.LogDebug("Inversion process ended for run {InversionId} ({InversionName}); task status {ProcessTaskStatus}",
            inversion.InversionId, inversion.InversionName, processWaitTask.Status);

        // Loading this process's output after a database switch would save its results
        // into the new database.
        if (Interlocked.Read(ref _databaseGeneration) != databaseGeneration)
        {
            _logger.LogInformation(
                "Inversion {InversionId} ({InversionName}) finished after its database was closed; skipping result load",
                inversion.InversionId, inversion.InversionName);
            return;
        }

        // A deletion removes the run's entry; persisting results after that would store
        // under a nonexistent run.
        if (!_inversionRuns.ContainsKey(inversion.InversionId))
            return;

        // A cancellation kills the process; the cancel path owns the terminal state and deletion,
        // so this completion must not store results over it.
        if (_processStates.TryGetValue(inversion.InversionId, out var cancelState) && cancelState == InversionRunState.Cancelled)
        {
            _logger.LogInformation(
                "Inversion {InversionId} ({InversionName}) was cancelled; skipping result load",
                inversion.InversionId, inversion.InversionName);
            return;
        }

        // The monitor is stopped before the results are read, so it is no longer polling the log
        // while the output is loaded and the files are deleted.
        await StopMonitorAsync(inversion.InversionId);

        // A faulted wait is only logged. Whether the run succeeded is decided by whether its
        // output can be loaded below.
        if (processWaitTask.IsFaulted)
        {
            _logger.LogError(processWaitTask.Exception,
                "Waiting for the process of inversion {InversionId} failed", inversion.InversionId);
        }

        // Checked again after the await above, because a cancellation may have landed while the
        // monitor was stopping.
        var finalState = _processStates.GetValueOrDefault(inversion.InversionId);
        if (finalState == InversionRunState.Cancelled)
        {
            var cancelledAt = await PersistTerminalStateAsync(inversion, InversionRunState.Cancelled);
            _eventSystem.Raise(new InversionProgressEvent(inversion.InversionId, ProcessState.Cancelled, null, null, cancelledAt));
            return;
        }

        // The input is stored before the results are loaded, and only when an output file exists.
        await StoreInputBestEffortAsync(inversion);

        var loadError = await _loadInversionUseCase.TryLoadInversionResultsAsync(
            inversion.ProjectId,
            inversion.InversionId,
            inversion.InversionName,
            inversion.StartTime);

        if (loadError.IsError)
        {
            _logger.LogDebug("Inversion {InversionId} ({InversionName}) did not produce loadable output: {ErrorMessage}",
                inversion.InversionId, inversion.InversionName, loadError.ErrorMessage);
            var logContent = await TryReadErrorLogAsync(inversion);
            // The engine's own error line is preferred over the loader's message, because it
            // usually names the cause.
            var logError = ExtractErrorSummary(logContent);
            await DiscardFailedInversionAsync(inversion, logError ?? loadError.ErrorMessage);
            return;
        }

        var finishedAt = await PersistTerminalStateAsync(inversion, InversionRunState.Finished);
        // Runs only after the terminal state has been persisted. If persisting throws, the files
        // stay for the guarded failure path.
        DeleteRunFiles(inversion, keepLogs: true);
        _eventSystem.Raise(new InversionProgressEvent(inversion.InversionId, ProcessState.Finished, null, null, finishedAt));
        _logger.LogInformation("Inversion {InversionId} ({InversionName}) completed successfully",
            inversion.InversionId, inversion.InversionName);
    }

    /// <summary>
    /// Stores the formatted input of an inversion whose engine actually ran. Failures of it are
    /// logged rather than letting an engine that already produced results be discarded.
    /// </summary>
    private async Task StoreInputBestEffortAsync(InversionRun inversion)
    {
        // A missing output means the engine never produced results. The input is then not stored,
        // because the run will be discarded.
        if (!File.Exists(GetOutputPath(inversion)))
            return;

        try
        {
            await _repository.StoreInversionInputAsync(inversion.InversionId, inversion.InputFilePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Failed to store the input of inversion {InversionId} from {InputPath}: {ErrorMessage}",
                inversion.InversionId, inversion.InputFilePath, exception.Message);
        }
    }

    /// <summary>
    /// Records that an inversion's engine is running, so the monitor list reflects the
    /// true state even if the log file has not appeared yet.
    /// </summary>
    private void MarkStarted(InversionRun run)
    {
        // Sets the state before the entry is replaced, so a reader never sees Running in the entry
        // while the state map still has None.
        _processStates[run.InversionId] = InversionRunState.Running;
        _inversionRuns[run.InversionId] = new InversionRun
        {
            InversionId = run.InversionId,
            InversionName = run.InversionName,
            ProjectId = run.ProjectId,
            ProjectName = run.ProjectName,
            Sections = run.Sections,
            State = InversionRunState.Running,
            StartTime = run.StartTime,
            FinishedAt = run.FinishedAt,
            InputFilePath = run.InputFilePath,
            OutputFilePath = run.OutputFilePath,
            RunFolderPath = run.RunFolderPath,
            MaximumIterations = run.MaximumIterations,
            ErrorMessage = run.ErrorMessage,
            SortOrder = run.SortOrder,
        };
    }

    /// <summary>
    /// Marks the run as running once its first iteration is logged.
    /// </summary>
    private void OnFirstIterationLog(long inversionId)
    {
        // Can reset Running over a later terminal state when the monitor's callback is late.
        // Callers decide terminal outcomes from the state they read after stopping the monitor.
        _processStates[inversionId] = InversionRunState.Running;
    }

    /// <summary>
    /// Stores the run's final state and results in the database and updates the in-memory entry.
    /// </summary>
    /// <returns>The point where the run was known to be terminal.</returns>
    private async Task<DateTime> PersistTerminalStateAsync(InversionRun inversion, InversionRunState finalState, string? errorMessage = null)
    {
        var outputPath = GetOutputPath(inversion);
        var logPath = _inversionPaths.GetLogPath(outputPath);

        // Writes to the database before the in-memory state changes. If the write throws, the run
        // stays non-terminal in memory.
        await _repository.PersistInversionRunResultsAsync(inversion.InversionId, outputPath, logPath);
        _logger.LogDebug("Persisted {FinalState} results for inversion {InversionId}; output {OutputPath}, log {LogPath}",
            finalState, inversion.InversionId, outputPath, logPath);

        // Taken after the write, so the reported finish time is when the run was known to be
        // terminal, not when the process exited.
        var finishedAt = DateTime.UtcNow;

        _processStates[inversion.InversionId] = finalState;
        _inversionRuns[inversion.InversionId] = new InversionRun
        {
            InversionId = inversion.InversionId,
            InversionName = inversion.InversionName,
            ProjectId = inversion.ProjectId,
            ProjectName = inversion.ProjectName,
            Sections = inversion.Sections,
            State = finalState,
            StartTime = inversion.StartTime,
            FinishedAt = finishedAt,
            InputFilePath = inversion.InputFilePath,
            OutputFilePath = outputPath,
            RunFolderPath = Path.GetDirectoryName(outputPath) ?? string.Empty,
            MaximumIterations = inversion.MaximumIterations,
            ErrorMessage = errorMessage,
            SortOrder = inversion.SortOrder,
        };

        InversionListChanged?.Invoke(this, EventArgs.Empty);

        // Zero or a negative number of days turns off the expiry cleanup. With 7, run folders
        // older than seven days are removed after each terminal run.
        var retentionDays = _settings.Value.RunFolderRetentionDays;
        if (retentionDays > 0)
        {
            // Fire-and-forget: a cleanup failure is only logged, and the continuation observes the
            // exception so it is not left unobserved.
            _ = Task.Run(() => _inversionPaths.CleanupExpiredRunFolders(TimeSpan.FromDays(retentionDays)))
                .ContinueWith(cleanup => _logger.LogWarning(cleanup.Exception, "Inversion run folder cleanup failed"),
                    TaskContinuationOptions.OnlyOnFaulted);
        }

        return finishedAt;
    }

    /// <summary>
    /// Finalizes a failed inversion: its files are kept up to the configured limit of failed
    /// runs for diagnosing the cause, its job state is cleared and its row is removed from the
    /// database. A row that cannot be removed is queued for a later purge.
    /// </summary>
    private async Task DiscardFailedInversionAsync(InversionRun inversion, string? errorMessage)
    {
        var inversionId = inversion.InversionId;
        _logger.LogWarning("Discarding failed inversion {InversionId} ({InversionName}) and keeping its files in {RunFolderPath}: {ErrorMessage}",
            inversionId, inversion.InversionName, inversion.RunFolderPath, errorMessage);

        // Marked Failed before any await, so a concurrent completion that checks IsTerminalState
        // returns without discarding the run a second time.
        _processStates[inversionId] = InversionRunState.Failed;

        _eventSystem.Raise(new InversionProgressEvent(inversionId, ProcessState.Failed, null, errorMessage, DateTime.UtcNow));

        await StopMonitorAsync(inversionId);
        // The files are kept before the job state is cleared, because GetOutputPath needs the
        // run's paths.
        RetainFailedRunFiles(inversion);

        // The in-memory state is removed before the database delete, so the run leaves the list
        // even if that delete fails.
        CleanupJobState(inversionId);

        try
        {
            await _repository.DeleteInversionRunAsync(inversionId);

            _eventSystem.Raise(new InversionDeletedEvent(inversionId, inversion.ProjectId));
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Failed to remove failed inversion run {InversionId} from the database", inversionId);
            // A delete that fails goes to the background purge, which also handles duplicate
            // requests for the same run.
            QueueFailedInversionPurge([inversion]);
        }
        finally
        {
            // Raised in finally, so the list redraws whether or not the database delete succeeded.
            InversionListChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Removes failed inversions from the database in the background, together with
    /// their run files and job state.
    /// </summary>
    private void QueueFailedInversionPurge(IReadOnlyList<InversionRun> failedRuns)
    {
        // TryAdd inside Where filters out runs already queued. The returned list holds only the
        // ids this call claimed, and they are released in finally below.
        var runsToPurge = failedRuns
            .Where(run => _failedInversionPurgeIds.TryAdd(run.InversionId, 0))
            .ToList();

        if (runsToPurge.Count == 0)
            return;

        // Tracked like the completion writes: a database switch lets this settle against the
        // connection it was started on. The generation check covers switches that land before the task starts.
        var databaseGeneration = Interlocked.Read(ref _databaseGeneration);
        var purgeTask = Task.Run(async () =>
        {
            try
            {
                // A switch between queuing and the task starting skips the purge, so the old
                // database's ids are never deleted from the new database.
                if (Interlocked.Read(ref _databaseGeneration) != databaseGeneration)
                {
                    _logger.LogDebug("Skipping failed-inversion purge: the database changed before it ran");
                    return;
                }

                // Rows are deleted in one batch before any files. If the batch throws, no files
                // are deleted and the ids are freed for a later retry.
                await _repository.DeleteInversionRunsAsync(runsToPurge.Select(run => run.InversionId).ToList());

                foreach (var run in runsToPurge)
                {
                    DeleteRunFiles(run, keepLogs: false);
                    CleanupJobState(run.InversionId);
                    _eventSystem.Raise(new InversionDeletedEvent(run.InversionId, run.ProjectId));
                }

                _logger.LogInformation("Removed {Count} failed inversion runs from the database", runsToPurge.Count);
                InversionListChanged?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to purge legacy failed inversion runs");
            }
            finally
            {
                // Ids are released even after a failure, so a later reload can queue the same runs
                // again.
                foreach (var run in runsToPurge)
                    _failedInversionPurgeIds.TryRemove(run.InversionId, out _);
            }
        });
        TrackPendingWrite(purgeTask);
    }

    /// <summary>
    /// Reads the error log of a finished run for diagnosing a failure. A missing log
    /// simply does not contribute.
    /// </summary>
    private async Task<string?> TryReadErrorLogAsync(InversionRun inversion)
    {
        var outputPath = GetOutputPath(inversion);
        var errorLogPath = _inversionPaths.GetErrorLogPath(outputPath);
        if (!File.Exists(errorLogPath))
            return null;

        // The whole log is read into memory; only its first non-empty line is used.
        return await File.ReadAllTextAsync(errorLogPath);
    }

    /// <summary>
    /// Picks the first non-empty line out of the engine's error log as a short,
    /// user-facing message, truncated when it is long.
    /// </summary>
    private static string? ExtractErrorSummary(string? errorLog)
    {
        if (string.IsNullOrWhiteSpace(errorLog))
            return null;

        // Splitting on both characters with RemoveEmptyEntries handles CRLF, LF and CR line
        // endings alike.
        var firstLine = errorLog
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))?
            .Trim();

        if (string.IsNullOrWhiteSpace(firstLine))
            return null;

        // Keeps the dialog readable when the log line is long.
        const int maxLength = 240;
        // Truncated to 237 characters plus "...", so the result never exceeds 240. A 300-character
        // line becomes 240.
        return firstLine.Length <= maxLength ? firstLine : firstLine[..(maxLength - 3)] + "...";
    }

    /// <summary>
    /// None, Queued and Running are not terminal.
    /// </summary>
    private static bool IsTerminalState(InversionRunState state) =>
        state is InversionRunState.Cancelled or InversionRunState.Failed or InversionRunState.Finished;

    /// <summary>
    /// Carries the in-memory entry's identity across a reload: active runs keep showing the project
    /// they were started in.
    /// </summary>
    private static InversionRun MergeRun(InversionRun existing, InversionRun persisted) =>
        new()
        {
            InversionId = existing.InversionId,
            InversionName = existing.InversionName,
            ProjectId = existing.ProjectId,
            ProjectName = existing.ProjectName,
            Sections = persisted.Sections.Count > 0 ? persisted.Sections : existing.Sections,
            State = persisted.State,
            StartTime = persisted.StartTime,
            FinishedAt = persisted.FinishedAt,
            InputFilePath = string.IsNullOrWhiteSpace(existing.InputFilePath) ? persisted.InputFilePath : existing.InputFilePath,
            OutputFilePath = string.IsNullOrWhiteSpace(existing.OutputFilePath) ? persisted.OutputFilePath : existing.OutputFilePath,
            RunFolderPath = !string.IsNullOrWhiteSpace(existing.RunFolderPath) ? existing.RunFolderPath : persisted.RunFolderPath,
            MaximumIterations = persisted.MaximumIterations > 0 ? persisted.MaximumIterations : existing.MaximumIterations,
            ErrorMessage = persisted.ErrorMessage ?? existing.ErrorMessage,
            SortOrder = persisted.SortOrder
        };

    /// <summary>
    /// Removes the given inversion from the job manager and the database.
    /// A still-running inversion is killed first.
    /// </summary>
    public async Task<Error> RemoveJobAsync(long inversionId, CancellationToken ct = default)
    {
        // Only runs known in memory can be removed. A row present only in the database is reported
        // as not found.
        if (!_inversionRuns.ContainsKey(inversionId))
            return Error.Failure("Inversion not found");

        _logger.LogInformation("Deleting inversion {InversionId}", inversionId);

        // Set to Cancelled before the kill, so the completion that fires on exit skips loading
        // results.
        _processStates[inversionId] = InversionRunState.Cancelled;
        KillProcess(inversionId);
        await StopMonitorAsync(inversionId);
        // The in-memory state is cleared before the database delete. If the delete throws, the run
        // is gone from the list but its row remains.
        CleanupJobState(inversionId);

        InversionListChanged?.Invoke(this, EventArgs.Empty);

        // The token is applied only to the database delete; the kill and stop above are not
        // cancellable.
        await _repository.DeleteInversionRunAsync(inversionId, ct);
        return Error.None();
    }

    /// <summary>
    /// Removes the given inversions in one step, killing their processes first.
    /// No events are raised for the individual runs.
    /// </summary>
    public async Task<IReadOnlyList<long>> RemoveJobsAsync(IReadOnlyList<long> inversionIds, CancellationToken ct = default)
    {
        if (inversionIds.Count == 0)
            return [];

        // States and processes go first so runs about to leave mid-way are already seen as inactive.
        foreach (var inversionId in inversionIds)
        {
            // Ids not known in memory still get a Cancelled state entry here, and CleanupJobState
            // removes it afterwards.
            _processStates[inversionId] = InversionRunState.Cancelled;
            KillProcess(inversionId);
        }

        // Monitors are stopped in parallel, each bounded by its own five-second wait.
        await Task.WhenAll(inversionIds.Select(StopMonitorAsync));
        // When this throws, the states above stay Cancelled and CleanupJobState is never reached.
        await _repository.DeleteInversionRunsAsync(inversionIds, ct);

        foreach (var inversionId in inversionIds)
            CleanupJobState(inversionId);

        InversionListChanged?.Invoke(this, EventArgs.Empty);
        // Returns the input unchanged, including ids that were never known.
        return inversionIds;
    }

    /// <summary>
    /// Kills the process of an active run so deletion stops the engine
    /// instead of only dropping the run. A process that already ended or was disposed on
    /// another thread is expected here and not an error.
    /// </summary>
    private void KillProcess(long inversionId)
    {
        if (_processes.TryGetValue(inversionId, out var process))
        {
            try
            {
                // Kill without entireProcessTree ends only the engine process, not any children it
                // started.
                process?.Kill();
            }
            catch (Exception exception)
            {
                _logger.LogDebug(exception, "Failed to kill process for inversion {InversionId} during delete", inversionId);
            }
        }
    }

    /// <summary>
    /// Whether a run is queued or running. A run with no state set yet counts as active
    /// while it still has a registered process.
    /// </summary>
    private bool IsActiveRun(long inversionId)
    {
        if (!_processStates.TryGetValue(inversionId, out var state))
            return false;

        // Cancelled, Failed and Finished are never active. None is active only while a process is
        // registered.
        return state is InversionRunState.Queued or InversionRunState.Running
            || (state == InversionRunState.None && _processes.ContainsKey(inversionId));
    }

    /// <summary>
    /// Cancels all currently running inversions; used when the application shuts down so
    /// engine processes are not orphaned. Fire-and-forget.
    /// </summary>
    public void CancelAllRunningInversions()
    {
        foreach (var job in _inversionRuns.Values)
        {
            // Not awaited, so the call returns before any process has been killed; the individual
            // cancellation errors are not observed.
            if (IsActiveRun(job.InversionId))
                _ = CancelJobAsync(job.InversionId);
        }
    }

    /// <summary>
    /// Cancels all currently running inversions and waits, bounded, for their completions
    /// and pending background writes to settle, so the caller can switch databases afterwards.
    /// </summary>
    public async Task CancelAllRunningInversionsAsync()
    {
        // Materialized before cancelling, because the cancellations remove entries from
        // _inversionRuns while it is being enumerated.
        var runningIds = _inversionRuns.Values
            .Where(job => IsActiveRun(job.InversionId))
            .Select(job => job.InversionId)
            .ToList();

        var results = await Task.WhenAll(runningIds.Select(id => CancelJobAsync(id)));
        // Zip pairs each result with its id because Task.WhenAll keeps the order of the input
        // tasks.
        foreach (var (inversionId, result) in runningIds.Zip(results))
        {
            if (result.IsError)
            {
                _logger.LogWarning("Failed to cancel inversion {InversionId} before database switch: {Error}",
                    inversionId, result.ErrorMessage);
            }
        }

        // Waiting for the tracked completions and background writes lets them land against the
        // still-open connection. The wait is bounded and faults are observed here, so a write that
        // fails during teardown cannot surface as an unobserved exception.
        var settleTasks = runningIds.Select(id => _completionTasks.GetValueOrDefault(id)).Where(task => task != null).Cast<Task>()
            .Concat(_pendingWrites.Keys)
            .ToArray();
        if (settleTasks.Length > 0)
        {
            try
            {
                // The ten-second bound covers all the tasks together. After a timeout the
                // remaining tasks keep running against the old connection.
                await Task.WhenAll(settleTasks).WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("Timed out waiting for in-flight inversion completions to settle before database switch");
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "An inversion completion faulted while settling before database switch");
            }
        }
    }

    /// <summary>
    /// Cancels a running inversion by killing its process and cancelling its monitor, then
    /// removes its files and its database row.
    /// The process is killed on a background thread to avoid blocking the UI.
    /// </summary>
    public async Task<Error> CancelJobAsync(long inversionId, CancellationToken ct = default)
    {
        // The cancellation source's presence is what marks a run as cancellable. Runs whose source
        // was already taken by a stop are reported as not found.
        if (_cancellationTokens.TryGetValue(inversionId, out var cancellationTokenSource))
        {
            _logger.LogInformation("Cancelling inversion {InversionId}", inversionId);
            // Cancelled is set before the kill, so the completion triggered by the exit skips
            // loading results.
            _processStates[inversionId] = InversionRunState.Cancelled;

            // HasExited can throw for a process that was never started, and that throw is not
            // caught here.
            if (_processes.TryGetValue(inversionId, out var process) && !process.HasExited)
            {
                // CancellationToken.None ensures the kill is always scheduled, even when the
                // caller's token is already cancelled.
                await Task.Run(() =>
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to kill process for inversion {InversionId} during cancel", inversionId);
                    }
                }, CancellationToken.None);
            }

            try
            {
                await cancellationTokenSource.CancelAsync();
            }
            catch (ObjectDisposedException)
            {
                // Already cancelled and disposed by a concurrent cancel; nothing left to stop.
            }
            // Remove synchronously so the source is uniquely owned here.
            _cancellationTokens.TryRemove(inversionId, out _);
            // This runs after the await, so StopMonitorAsync may already have disposed the same
            // source; disposing twice has no effect.
            cancellationTokenSource?.Dispose();

            _monitorTasks.TryRemove(inversionId, out _);
            // UI needs to know the process was cancelled to move on from current status window progress
            _eventSystem.Raise(new InversionProgressEvent(inversionId, ProcessState.Cancelled, null, null, DateTime.UtcNow));

            // Looks up the run by id, so it must run before the entry is removed below; otherwise
            // no files are deleted.
            DeleteRunFiles(inversionId, keepLogs: false);

            // If the delete throws, the entry stays in memory with Cancelled state and its files
            // are already gone.
            await _repository.DeleteInversionRunAsync(inversionId, ct);
            _inversionRuns.TryRemove(inversionId, out _);
            InversionListChanged?.Invoke(this, EventArgs.Empty);

            return Error.None();
        }

        return Error.Failure("Inversion not found");
    }

    /// <summary>
    /// Removes the run files of a known inversion, optionally keeping its logs.
    /// </summary>
    private void DeleteRunFiles(long inversionId, bool keepLogs)
    {
        if (_inversionRuns.TryGetValue(inversionId, out var inversion))
            DeleteRunFiles(inversion, keepLogs);
    }

    private void DeleteRunFiles(InversionRun run, bool keepLogs)
    {
        // Keeping logs is passed through, so successful runs keep their logs while cancelled and
        // purged runs lose them.
        _inversionPaths.DeleteRunFiles(GetOutputPath(run), keepLogs);
    }

    /// <summary>
    /// Keeps the files of a failed run up to the configured limit of failed runs. File
    /// errors are logged rather than interrupting the discard.
    /// </summary>
    private void RetainFailedRunFiles(InversionRun run)
    {
        try
        {
            // The retention limit is the constant three, not a setting, despite what the
            // documentation above says.
            _inversionPaths.RetainFailedRunFiles(GetOutputPath(run), MaxRetainedFailedRuns);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(exception, "Failed to keep the files of failed inversion {InversionId}: {ErrorMessage}",
                run.InversionId, exception.Message);
        }
    }

    private string GetOutputPath(InversionRun run)
    {
        // Only the stored output path is tried before falling back to the path derived from the
        // name and the start time.
        var explicitPaths = new List<string>
        {
            run.OutputFilePath
        };

        foreach (var path in explicitPaths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            return path;
        }

        return _inversionPaths.GetOutputPath(run.InversionName, run.StartTime);
    }

    /// <summary>
    /// Returns the in-memory run, its current progress and when the last iteration was detected;
    /// throws if the run is unknown.
    /// </summary>
    public (InversionRun Run, InversionProgress Progress, DateTime? CompletedAt) GetInversionRunFromId(long inversionId)
    {
        // ContainsKey followed by the indexer is not atomic: a concurrent removal in between makes
        // the indexer throw KeyNotFoundException.
        if (_inversionRuns.ContainsKey(inversionId))
        {
            // Live progress when the monitor tracks the run; otherwise it is read from disk.
            var inversion = _inversionRuns[inversionId];
            // A null live result falls back to parsing the output file, which can be slow for a
            // finished run.
            var progress = _inversionMonitor.GetProgress(inversionId)
                ?? _inversionMonitor.ReadProgressFromDisk(inversion.OutputFilePath, inversion.MaximumIterations);
            var lastIterationDetectedAt = _inversionMonitor.GetLastIterationDetectedAt(inversionId);
            return (inversion, progress, lastIterationDetectedAt);
        }

        throw new Exception("Inversion not found");
    }

    /// <summary>
    /// The persisted iteration log of a run, parsed as-is.
    /// Null when the run is unknown or has no stored log.
    /// </summary>
    public async Task<InversionProgress?> LoadStoredProgressAsync(long runId)
    {
        if (!_inversionRuns.TryGetValue(runId, out var run))
            return null;

        var log = await _repository.GetInversionLogAsync(runId);
        // An empty or null log gives null, not an empty progress.
        return log is { Length: > 0 }
            ? InversionMonitor.ParseIterationLogBytes(log, run.MaximumIterations)
            : null;
    }

    public bool AnyRunningInversions()
    {
        // States are checked against processes, so a None state whose process was already removed
        // counts as inactive.
        return _processStates.Keys.Any(IsActiveRun);
    }

    public event EventHandler? InversionListChanged;

    /// <summary>
    /// Shows the status window without letting a failure escape <see cref="StartNewInversion"/>:
    /// the run is already registered and its monitor scheduled at that point, and the callers
    /// do not await this task.
    /// </summary>
    private async Task ShowJobStatusBestEffortAsync(long inversionId)
    {
        try
        {
            await ShowJobStatus(inversionId);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Failed to show the status window for inversion {InversionId}", inversionId);
        }
    }

    public Task ShowJobStatus(long inversionId, CancellationToken ct = default)
    {
        var timer = Stopwatch.StartNew();
        // The task completes when the dialog closes, not when it opens, so the elapsed time logged
        // below measures only the scheduling.
        var queued = _statusDialog.ShowDialogAsync(GetOwnerWindow(), new StatusDialogInfo { InversionId = inversionId });
        _logger.LogDebug("Opened the status window of inversion {InversionId} in {ElapsedMs} ms",
            inversionId, timer.ElapsedMilliseconds);
        return queued;
    }

    public IEnumerable<InversionJob> GetAllInversions()
    {
        // Ordered by start time, then by id, so runs that started at the same time keep a stable
        // order. The list is materialized so later map changes do not affect it.
        return _inversionRuns.Values
            .OrderBy(r => r.StartTime)
            .ThenBy(r => r.InversionId)
            .Select(r => new InversionJob(r, _processStates.GetValueOrDefault(r.InversionId)))
            .ToList();
    }

    public InversionJob? GetInversion(long inversionId)
    {
        if (!_inversionRuns.TryGetValue(inversionId, out var run))
            return null;

        return new InversionJob(run, _processStates.GetValueOrDefault(inversionId));
    }

    private Window GetOwnerWindow()
    {
        // Only the classic desktop lifetime provides a main window; any other lifetime, or a
        // missing main window, throws.
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktopLifetime &&
            desktopLifetime.MainWindow != null)
        {
            return desktopLifetime.MainWindow;
        }
        throw new Exception("Owner window not found");
    }
}
