/*
 * Coordinates one machine-wide license lease among several processes through a JSON state file,
 * guarded by an exclusive lock file in a shared directory. Each public transition (checkout,
 * check-in, exit check-in, product-key change) follows the same two-phase pattern. Under the file
 * lock it normalizes the state, prunes dead instances, recovers an abandoned transition and
 * publishes a Changing or Revoking status with a bumped generation. It then runs the caller's
 * server callback without the lock, and reacquires the lock to apply the outcome only if
 * generation and status still match. Instances are identified by instance id, process id and
 * process start time; a one-minute timer refreshes this instance's LastSeenUtc, and file watchers
 * raise LicenseArtifactDeleted when a cached license file is deleted or renamed. The _registered
 * flag records whether this process believes it is listed in the shared state and gates validity
 * checks, heartbeats and unregistration.
 */
using System.Diagnostics;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using LicenseSystem.NetAPI.Responses;
using LicenseSystem.NetAPI.Utils;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace LicenseSystem.NetAPI;

public sealed partial class LicenseLeaseCoordinator : IDisposable
{
    /// <summary>
    /// Raised from watcher callbacks, the heartbeat timer callback and IsCurrentLeaseValid whenever
    /// an artifact is found missing, deleted or renamed, so subscribers can receive it more than
    /// once for the same deletion.
    /// </summary>
    public event EventHandler? LicenseArtifactDeleted;

    /// <summary>
    /// Deadline for the lock-file polling loops; once it passes they log a warning and return null
    /// instead of throwing.
    /// </summary>
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Pause between attempts to open the lock file, and also between retries of a failed state
    /// write.
    /// </summary>
    private static readonly TimeSpan LockRetryDelay = TimeSpan.FromMilliseconds(50);
    /// <summary>
    /// Window during which WriteState retries IO and access failures; after it passes the last
    /// exception is rethrown to the caller.
    /// </summary>
    private static readonly TimeSpan StateWriteTimeout = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Short lock budget used only by UnregisterInstance, so exit cleanup cannot hold up shutdown
    /// for the full fifteen-second lock timeout.
    /// </summary>
    private static readonly TimeSpan ExitUnregisterLockTimeout = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Both names are combined with the state directory, so every cooperating process must use the
    /// same directory to see the same lease.
    /// </summary>
    private const string StateFileName = ".license.lease.json";
    private const string LockFileName = ".license.lease.lock";

    private readonly ILogger _logger;
    private readonly string _statePath;
    private readonly string _lockPath;
    /// <summary>
    /// Path handed to LicenseLeaseOperationLock; RecoverAbandonedOperation checks whether it is
    /// held to decide if a published transition still has a live owner.
    /// </summary>
    private readonly string _operationLockPath;
    /// <summary>
    /// Random per coordinator unless supplied by the caller; it is the key that identifies this
    /// instance's entry in the shared Instances list.
    /// </summary>
    private readonly Guid _instanceId;
    private readonly int _processId;
    /// <summary>
    /// Together with _processId, distinguishes this process from a later process that happens to
    /// reuse the same process id.
    /// </summary>
    private readonly DateTime _processStartedUtc;
    private readonly IReadOnlyList<string> _licenseArtifactPaths;
    /// <summary>
    /// Non-null only when artifact paths came from the StorageManager; in that case
    /// HasAllLicenseArtifacts asks the storage instead of checking each path.
    /// </summary>
    private readonly StorageManager? _artifactStorage;
    private readonly Timer _heartbeatTimer;
    private readonly List<FileSystemWatcher> _licenseArtifactWatchers = [];
    /// <summary>
    /// Whether this process believes it is listed in the shared state; every transition sets or
    /// clears it, and validity, heartbeat and unregister work is skipped while it is false.
    /// </summary>
    private bool _registered;
    private bool _disposed;

    /// <summary>
    /// Construction creates the state directory if needed, derives the file paths, captures this
    /// process's identity, starts the watchers and starts the heartbeat timer. It does not add this
    /// instance to the shared state; RegisterInstance or a successful checkout does that.
    /// </summary>
    public LicenseLeaseCoordinator(
        StorageManager storageManager,
        ILogger? logger = null,
        string? stateDirectory = null,
        Guid? instanceId = null,
        IEnumerable<string>? licenseArtifactPaths = null)
    {
        ArgumentNullException.ThrowIfNull(storageManager);
        _logger = logger ?? NullLogger.Instance;

        var directory = stateDirectory ?? storageManager.GetLocalApplicationDirectory();
        Directory.CreateDirectory(directory);
        _statePath = Path.Combine(directory, StateFileName);
        _lockPath = Path.Combine(directory, LockFileName);
        _operationLockPath = Path.Combine(directory, ".license.operation.lock");
        _instanceId = instanceId ?? Guid.NewGuid();
        // Explicit paths are copied into a new collection, so later changes to the caller's
        // sequence do not affect watching or existence checks.
        _licenseArtifactPaths = licenseArtifactPaths is null
                                    ? storageManager.GetLicenseFilePaths()
                                    : [.. licenseArtifactPaths];
        _artifactStorage = licenseArtifactPaths is null ? storageManager : null;

        // The Process handle is disposed at the end of the constructor; only the id and start time
        // read from it are kept.
        using var process = Process.GetCurrentProcess();
        _processId = process.Id;
        _processStartedUtc = GetProcessStartTimeUtc(process);
        StartLicenseArtifactWatchers();

        // The static lambda captures nothing and receives the coordinator as timer state. The
        // first tick comes one minute after construction and then every minute until Dispose.
        _heartbeatTimer = new Timer(
            static state => ((LicenseLeaseCoordinator)state!).Heartbeat(),
            this,
            TimeSpan.FromMinutes(1),
            TimeSpan.FromMinutes(1));
    }

    /// <summary>
    /// With storage-supplied paths the StorageManager decides whether a usable artifact exists;
    /// with explicit paths every listed file must exist, so an empty list counts as all present.
    /// </summary>
    public bool HasAllLicenseArtifacts
        => _artifactStorage?.HasUsableLicenseArtifact() ?? _licenseArtifactPaths.All(File.Exists);

    /// <summary>
    /// True while another process still owns or is in the middle of a shared checkout transition.
    /// </summary>
    /// <remarks>
    /// This check does not mutate shared lease state or create a lock because it is used for
    /// startup redundancy prevention. A true result may be stale if the owner crashed, so callers
    /// must still make an independent bounded decision to proceed.
    /// </remarks>
    public bool IsLeaseTransitionInProgress
        => TryReadState(out var state, acquireLock: false) && IsTransitionInProgress(state);

    /// <summary>
    /// Joins the shared lease at startup. Under the lock it cleans up the state, may adopt a local
    /// checkout as the new lease owner, and lists this instance only when the lease ends CheckedOut
    /// for the same key hash. Any failure is logged and leaves the instance unregistered instead of
    /// throwing.
    /// </summary>
    public void RegisterInstance(bool hasCheckedOutLicense, string productKey)
    {
        ThrowIfDisposed();
        // An empty or whitespace key hashes to an empty string, which keeps the adoption branch
        // below from running.
        var productKeyHash = HashProductKey(productKey);

        try
        {
            // WithExclusiveState writes the state back even when nothing changed, so
            // normalization, pruning and recovery are persisted by every registration.
            WithExclusiveState(state =>
            {
                Normalize(state);
                PruneInactiveInstances(state);
                RecoverAbandonedOperation(state);

                // The client may already hold a local JWT when the lease file is missing,
                // for example after upgrading from an older single-instance build or after the
                // last known instance crashed. In that case this process becomes the new owner.
                if (hasCheckedOutLicense
                    && !string.IsNullOrEmpty(productKeyHash)
                    && state.Status != LicenseLeaseStatus.CheckedIn
                    && !IsTransitionInProgress(state)
                    && (string.IsNullOrEmpty(state.ProductKeyHash)
                        || string.Equals(state.ProductKeyHash, productKeyHash, StringComparison.Ordinal))
                    && state.Status != LicenseLeaseStatus.CheckedOut)
                {
                    // Adoption bumps the generation, so a background result fetched against the
                    // old generation is discarded by RefreshWithResultAsync.
                    state.Generation++;
                    state.Status = LicenseLeaseStatus.CheckedOut;
                    state.ProductKeyHash = productKeyHash;
                }

                // A different key hash or any other status leaves this instance out of Instances
                // and leaves _registered as it was.
                if (state.Status == LicenseLeaseStatus.CheckedOut
                    && string.Equals(state.ProductKeyHash, productKeyHash, StringComparison.Ordinal))
                {
                    AddOrRefreshCurrentInstance(state);
                    _registered = true;
                }

                // The return value is discarded; it exists only because WithExclusiveState needs a
                // result type.
                return 0;
            });
        }
        catch (Exception ex)
        {
            // Registration enriches the shared lease state so another app on the machine can
            // coordinate with this instance. Failing to update that metadata must not prevent
            // the local desktop/mobile app from starting: it independently owns a valid local JWT
            // and can still perform its normal server-backed checkout and licensed operations.
            _registered = false;
            _logger.LogWarning(ex, "Failed to register the local license instance");
        }
    }

    /// <summary>
    /// Checks that this process may continue using its cached token.
    /// This is intentionally separate from OS-level crypto validation so callers can decide
    /// whether to fail open on cryptographic errors and fail closed only on local lease revocation.
    /// </summary>
    public bool IsCurrentLeaseValid(bool hasCheckedOutLicense, string productKey)
    {
        // Fails closed: a disposed coordinator, no local checkout, or an unregistered instance
        // never counts as valid, and none of these cases reads the shared state.
        if (_disposed || !hasCheckedOutLicense || !_registered)
        {
            return false;
        }

        // Missing artifacts raise the event so listeners can react, and the lease is reported
        // invalid without reading the shared state.
        if (!HasAllLicenseArtifacts)
        {
            SignalLicenseArtifactDeleted();
            return false;
        }

        // An unreadable or inaccessible state file counts as an invalid lease rather than an
        // error.
        if (!TryReadState(out var state, acquireLock: false))
        {
            return false;
        }

        var productKeyHash = HashProductKey(productKey);
        // All three identity fields must match, so an entry written by a different process that
        // carries the same instance id does not count as this process's registration.
        return state.Status == LicenseLeaseStatus.CheckedOut &&
               string.Equals(state.ProductKeyHash, productKeyHash, StringComparison.Ordinal) &&
               state.Instances.Any(instance =>
                   instance.InstanceId == _instanceId &&
                   instance.ProcessId == _processId &&
                   instance.ProcessStartedUtc == _processStartedUtc);
    }

    /// <summary>
    /// Boolean adapter: a true callback becomes Succeeded with an empty payload and false becomes a
    /// transient client-error failure, so a false result never takes the ServerDenied branch that
    /// clears the lease.
    /// </summary>
    public async Task<bool> CheckOutAsync(
        string productKey,
        Func<CancellationToken, Task<bool>> checkout,
        CancellationToken ct)
    {
        var result = await CheckOutWithResultAsync(productKey, null, async token =>
            await checkout(token)
                ? LicenseCheckoutResult.Succeeded(string.Empty)
                : LicenseCheckoutResult.TransientFailure(LicenseErrorResponse.ClientError("License checkout did not complete.")),
            ct);
        return result.IsSuccess;
    }

    /// <summary>
    /// Same adapter as above, plus an optional probe that can reuse an existing matching lease
    /// without any server checkout.
    /// </summary>
    public async Task<bool> CheckOutAsync(
        string productKey,
        Func<CancellationToken, Task<bool>>? tryUseExistingLease,
        Func<CancellationToken, Task<bool>> checkout,
        CancellationToken ct)
    {
        var result = await CheckOutWithResultAsync(productKey, tryUseExistingLease, async token =>
            await checkout(token)
                ? LicenseCheckoutResult.Succeeded(string.Empty)
                : LicenseCheckoutResult.TransientFailure(LicenseErrorResponse.ClientError("License checkout did not complete.")),
            ct);
        return result.IsSuccess;
    }

    /// <summary>
    /// Convenience overload with no reuse probe and no commit callback.
    /// </summary>
    public Task<LicenseCheckoutResult> CheckOutWithResultAsync(
        string productKey,
        Func<CancellationToken, Task<LicenseCheckoutResult>> checkout,
        CancellationToken ct)
        => CheckOutWithResultAsync(productKey, null, checkout, ct, null);

    /// <summary>
    /// Runs a checkout as a two-phase transition. Phase one, under the lock file, either reuses a
    /// matching CheckedOut lease or publishes Changing with a new generation plus the saved
    /// previous status and hash. Phase two runs checkout without the lock, then reacquires it with
    /// a two-second budget and applies the result only if generation and Changing status are
    /// unchanged. The optional commit callback runs under that lock and may replace the result
    /// before it is applied.
    /// </summary>
    public async Task<LicenseCheckoutResult> CheckOutWithResultAsync(
        string productKey,
        Func<CancellationToken, Task<bool>>? tryUseExistingLease,
        Func<CancellationToken, Task<LicenseCheckoutResult>> checkout,
        CancellationToken ct,
        Func<LicenseCheckoutResult, LicenseCheckoutResult>? commit = null)
    {
        ArgumentNullException.ThrowIfNull(checkout);
        ThrowIfDisposed();
        var productKeyHash = HashProductKey(productKey);
        // The operation lock object lives for the whole call and is disposed on every exit path;
        // it is only acquired once a transition is actually about to be published.
        using var operationLifetime = new LicenseLeaseOperationLock(_operationLockPath);
        // Keep the network checkout outside the shared lock so long-running server work does not
        // make every other client time out while waiting for the lease file lock.
        LicenseLeaseStatus previousStatus;
        string? previousProductKeyHash;
        // operationGeneration is the token phase two compares against; any recovery or newer
        // transition that bumps Generation makes this call's result stale.
        long operationGeneration;
        // The await using block releases the lock file before the network callback runs, so other
        // processes only wait for the short state update.
        await using (var stateLock = await TryAcquireLockAsync(ct))
        {
            // A lock timeout or unreadable state is reported as a transient failure, not an
            // exception, and nothing is written.
            if (stateLock is null || !TryReadState(out var state, acquireLock: true))
            {
                return LicenseCheckoutResult.TransientFailure(LicenseErrorResponse.ClientError(
                    "Could not access the shared license lease state."));
            }

            // Normalizing and pruning precede every decision, so processes that have exited never
            // count as lease members.
            Normalize(state);
            PruneInactiveInstances(state);
            // Recovery runs before the transition check, so a dead owner's Changing or Revoking
            // status does not block this call indefinitely.
            RecoverAbandonedOperation(state);

            // Only one transition runs at a time: a Changing or Revoking status that survives
            // recovery belongs to a live owner and blocks this call.
            if (IsTransitionInProgress(state))
            {
                return LicenseCheckoutResult.TransientFailure(LicenseErrorResponse.ClientError(
                    "Another license checkout or check-in is already in progress."));
            }

            // Reuse needs a CheckedOut lease for the same key hash, all artifacts present and a
            // probe callback; without a probe a full checkout always follows.
            var canReuseLease = state.Status == LicenseLeaseStatus.CheckedOut &&
                                string.Equals(state.ProductKeyHash, productKeyHash, StringComparison.Ordinal) &&
                                HasAllLicenseArtifacts &&
                                tryUseExistingLease is not null;
            if (canReuseLease)
            {
                // The probe is awaited while the lock file is held, so other processes wait on it;
                // a false result falls through to a full server checkout.
                canReuseLease = await tryUseExistingLease!(ct);
            }

            if (canReuseLease)
            {
                // Reuse rewrites this instance's entry and persists it without changing Generation
                // or Status, and no Changing phase is published.
                AddOrRefreshCurrentInstance(state);
                _registered = true;
                WriteState(state);
                return LicenseCheckoutResult.ReusedExistingLease();
            }

            previousStatus = state.Status;
            previousProductKeyHash = state.ProductKeyHash;
            // Acquired before the Changing state is written, so RecoverAbandonedOperation in
            // another process, which checks IsHeld for operations with UsesOperationLock, treats
            // this transition as live.
            operationLifetime.Acquire();
            state.Operation = new LicenseLeaseOperation
            {
                ProcessId = _processId,
                ProcessStartedUtc = _processStartedUtc,
                UsesOperationLock = true,
                PreviousStatus = previousStatus,
                PreviousProductKeyHash = previousProductKeyHash
            };
            // Example: a file at Generation 7 is written with Generation 8 here, and phase two
            // proceeds only if the file still reads Generation 8 with status Changing.
            operationGeneration = ++state.Generation;
            state.Status = LicenseLeaseStatus.Changing;
            // The new key hash is visible during the transition; the saved previous values let the
            // failure paths put the old one back.
            state.ProductKeyHash = productKeyHash;
            WriteState(state);
        }

        LicenseCheckoutResult result;
        try
        {
            // Runs without the lock file; other processes see Changing and refuse to start their
            // own transitions in the meantime.
            result = await checkout(ct);
        }
        catch
        {
            // An exception rolls back to the previous status and hash if this operation is still
            // current, then rethrows the original exception.
            await RestoreCheckoutStateAsync(previousStatus, previousProductKeyHash, operationGeneration,
                LicenseLeaseStatus.Changing, ct);
            throw;
        }

        // Completion uses its own two-second budget instead of ct; if the lock is not obtained in
        // that time, the token cancels the wait.
        using var completionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var lockStream = await TryAcquireLockAsync(completionTimeout.Token);
        // A missing lock or unreadable state leaves the published Changing state in the file for
        // RecoverAbandonedOperation in a later call to judge.
        if (lockStream is null || !TryReadState(out var completedState, acquireLock: false))
        {
            return LicenseCheckoutResult.TransientFailure(LicenseErrorResponse.ClientError(
                "Could not save the shared license lease state."));
        }

        Normalize(completedState);
        PruneInactiveInstances(completedState);
        // A mismatch means a recovery or another transition replaced this one; the result is
        // dropped and the instance is marked unregistered.
        if (!IsCurrentOperation(completedState, operationGeneration, LicenseLeaseStatus.Changing))
        {
            _registered = false;
            return LicenseCheckoutResult.TransientFailure(LicenseErrorResponse.ClientError(
                "The checkout result was superseded by a newer license operation."));
        }

        if (commit is not null)
        {
            // Because commit runs only after the operation is confirmed current, its effects
            // happen only for results that will be recorded, and it may turn success into failure
            // or the reverse.
            result = commit(result);
        }

        // Success lists this instance as a lease member and clears the forced-override flag left
        // by an earlier override check-in.
        if (result.IsSuccess)
        {
            completedState.Status = LicenseLeaseStatus.CheckedOut;
            completedState.ProductKeyHash = productKeyHash;
            completedState.IsForcedOverride = false;
            AddOrRefreshCurrentInstance(completedState);
            _registered = true;
        }
        else if (result.Outcome == LicenseCheckoutOutcome.ServerDenied)
        {
            // A confirmed server denial ends this local lease, including any cached offline license.
            completedState.Status = LicenseLeaseStatus.CheckedIn;
            // Clears every instance, including other processes that were sharing the lease.
            completedState.Instances.Clear();
            completedState.IsForcedOverride = false;
            _registered = false;
        }
        else if (previousStatus == LicenseLeaseStatus.CheckedOut &&
                 !string.Equals(previousProductKeyHash, productKeyHash, StringComparison.Ordinal))
        {
            // A transient switch failure may have left the server in either state. Preserve the
            // observed previous lease as uncertain rather than falsely advertising it as valid.
            completedState.Status = LicenseLeaseStatus.Unknown;
            _registered = false;
        }
        else
        {
            // A transient failure means the server could not complete this state transition. Do
            // not clear an existing lease merely because a reactivation or normal checkout timed
            // out; restore the observed state until the server gives an authoritative response.
            completedState.Status = previousStatus;
            completedState.ProductKeyHash = previousProductKeyHash;
            // Registration mirrors whether this instance's entry is still present in the file
            // after pruning.
            _registered = completedState.Instances.Any(instance => instance.InstanceId == _instanceId);
        }

        // Clearing Operation together with a non-transition status ends the transition, so other
        // processes can start theirs.
        completedState.Operation = null;
        WriteState(completedState);
        return result;
    }

    /// <summary>
    /// Ordinary check-in; a successful one leaves IsForcedOverride false.
    /// </summary>
    public Task<bool> CheckInAsync(
        string productKey,
        Func<CancellationToken, Task<bool>> checkIn,
        CancellationToken ct)
        => CheckInCoreAsync(productKey, checkIn, isForcedOverride: false, ct);

    /// <summary>
    /// Same check-in, but a successful one records IsForcedOverride true in the shared state, and a
    /// later successful checkout clears it again.
    /// </summary>
    public Task<bool> OverrideCheckInAsync(
        string productKey,
        Func<CancellationToken, Task<bool>> checkIn,
        CancellationToken ct)
        => CheckInCoreAsync(productKey, checkIn, isForcedOverride: true, ct);

    /// <summary>
    /// Two-phase check-in like checkout: it publishes Revoking with a new generation, runs checkIn
    /// without the lock, then applies the outcome only if still current. Each failure before the
    /// callback runs returns false without writing the file.
    /// </summary>
    private async Task<bool> CheckInCoreAsync(
        string productKey,
        Func<CancellationToken, Task<bool>> checkIn,
        bool isForcedOverride,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(checkIn);
        ThrowIfDisposed();
        using var operationLifetime = new LicenseLeaseOperationLock(_operationLockPath);
        LicenseLeaseStatus previousStatus;
        string? previousProductKeyHash;
        long operationGeneration;
        await using (var stateLock = await TryAcquireLockAsync(ct))
        {
            if (stateLock is null || !TryReadState(out var state, acquireLock: true))
            {
                return false;
            }

            Normalize(state);
            PruneInactiveInstances(state);
            RecoverAbandonedOperation(state);

            if (IsTransitionInProgress(state))
            {
                return false;
            }

            previousStatus = state.Status;
            previousProductKeyHash = state.ProductKeyHash;
            operationLifetime.Acquire();
            state.Operation = new LicenseLeaseOperation
            {
                ProcessId = _processId,
                ProcessStartedUtc = _processStartedUtc,
                UsesOperationLock = true,
                PreviousStatus = previousStatus,
                PreviousProductKeyHash = previousProductKeyHash
            };
            operationGeneration = ++state.Generation;
            state.Status = LicenseLeaseStatus.Revoking;
            // The hash written here is the caller's key, which may differ from the lease's current
            // hash; a failed or superseded completion restores the previous one.
            state.ProductKeyHash = HashProductKey(productKey);
            WriteState(state);
        }

        bool success;
        try
        {
            // The callback runs without the lock; the Revoking status keeps other transitions out
            // until completion.
            success = await checkIn(ct);
        }
        catch
        {
            await RestoreCheckoutStateAsync(previousStatus, previousProductKeyHash, operationGeneration,
                LicenseLeaseStatus.Revoking, ct);
            throw;
        }

        using var completionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var lockStream = await TryAcquireLockAsync(completionTimeout.Token);
        if (lockStream is null || !TryReadState(out var completedState, acquireLock: false))
        {
            return false;
        }

        Normalize(completedState);
        PruneInactiveInstances(completedState);
        if (!IsCurrentOperation(completedState, operationGeneration, LicenseLeaseStatus.Revoking))
        {
            _registered = false;
            return false;
        }

        // Success empties Instances for every process, not only this one, and records whether the
        // check-in was forced.
        if (success)
        {
            completedState.Status = LicenseLeaseStatus.CheckedIn;
            completedState.Instances.Clear();
            completedState.IsForcedOverride = isForcedOverride;
            _registered = false;
        }
        else
        {
            // The server authoritatively decides checkout mode when it accepts a new key. If the
            // switch fails, restore the last observed local state rather than inventing certainty.
            completedState.Status = previousStatus;
            completedState.ProductKeyHash = previousProductKeyHash;
            _registered = completedState.Instances.Any(instance => instance.InstanceId == _instanceId);
        }

        completedState.Operation = null;
        WriteState(completedState);
        return success;
    }

    /// <summary>
    /// Exit path: removes this instance and checks the lease in with the server only when no other
    /// live instance remains. If others remain, it persists the removal and returns NotLastInstance
    /// without calling checkIn.
    /// </summary>
    public async Task<LicenseExitCheckInResult> CheckInWhenLastInstanceAsync(
        string productKey,
        Func<CancellationToken, Task<bool>> checkIn,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(checkIn);
        ThrowIfDisposed();
        using var operationLifetime = new LicenseLeaseOperationLock(_operationLockPath);
        LicenseLeaseStatus previousStatus;
        string? previousProductKeyHash;
        long operationGeneration;
        await using (var stateLock = await TryAcquireLockAsync(ct))
        {
            if (stateLock is null || !TryReadState(out var state, acquireLock: true))
            {
                return LicenseExitCheckInResult.Failed;
            }

            Normalize(state);
            PruneInactiveInstances(state);
            RecoverAbandonedOperation(state);
            if (IsTransitionInProgress(state))
            {
                return LicenseExitCheckInResult.Failed;
            }

            previousStatus = state.Status;
            previousProductKeyHash = state.ProductKeyHash;

            // Remove the exiting process before deciding whether the lease is now unused.
            state.Instances.RemoveAll(instance => instance.InstanceId == _instanceId);
            // Cleared as soon as the entry is removed; the failure and exception branches below
            // re-add this instance and set it back to true.
            _registered = false;

            // Pruning above already removed exited processes, so each remaining entry belongs to a
            // process that still appears to be running.
            if (state.Instances.Count > 0)
            {
                WriteState(state);
                return LicenseExitCheckInResult.NotLastInstance;
            }

            operationLifetime.Acquire();
            state.Operation = new LicenseLeaseOperation
            {
                ProcessId = _processId,
                ProcessStartedUtc = _processStartedUtc,
                UsesOperationLock = true,
                PreviousStatus = previousStatus,
                PreviousProductKeyHash = previousProductKeyHash
            };
            // Unlike the NotLastInstance branch, this path publishes a transition and bumps
            // Generation before the server call.
            operationGeneration = ++state.Generation;
            // Publish the intent while still holding the shared state lock so a concurrent
            // startup/registration cannot immediately adopt the shrinking lease after this
            // final instance has been removed but before the server request completes.
            state.Status = LicenseLeaseStatus.Revoking;
            state.ProductKeyHash = HashProductKey(productKey);
            WriteState(state);
        }

        bool success;
        try
        {
            success = await checkIn(ct);
        }
        catch
        {
            // An exception re-adds this instance and restores the previous status if the operation
            // is still current, then rethrows.
            await RestoreFinalInstanceStateAsync(previousStatus, previousProductKeyHash, operationGeneration, ct);
            throw;
        }

        using var completionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var lockStream = await TryAcquireLockAsync(completionTimeout.Token);
        if (lockStream is null || !TryReadState(out var completedState, acquireLock: false))
        {
            return LicenseExitCheckInResult.Failed;
        }

        Normalize(completedState);
        PruneInactiveInstances(completedState);
        if (!IsCurrentOperation(completedState, operationGeneration, LicenseLeaseStatus.Revoking))
        {
            // A superseded operation reports Failed and leaves _registered false, as set in phase
            // one.
            return LicenseExitCheckInResult.Failed;
        }

        // Unlike CheckInCoreAsync, success here does not clear Instances, and the key hash written
        // in phase one stays in the file.
        if (success)
        {
            completedState.Status = LicenseLeaseStatus.CheckedIn;
            completedState.IsForcedOverride = false;
        }
        else
        {
            // A declined exit check-in puts this instance back, so the still-running app keeps its
            // registration.
            completedState.Status = previousStatus;
            completedState.ProductKeyHash = previousProductKeyHash;
            AddOrRefreshCurrentInstance(completedState);
            _registered = true;
        }

        completedState.Operation = null;
        WriteState(completedState);
        return success ? LicenseExitCheckInResult.CheckedIn : LicenseExitCheckInResult.Failed;
    }

    /// <summary>
    /// Switches the product key with the same two-phase pattern under Changing status. Success ends
    /// the local lease as CheckedIn with no instances while leaving the new key hash in the file;
    /// failure restores the previous status and hash.
    /// </summary>
    public async Task<bool> ChangeProductKeyAsync(
        string productKey,
        Func<CancellationToken, Task<bool>> changeProductKey,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(changeProductKey);
        ThrowIfDisposed();
        using var operationLifetime = new LicenseLeaseOperationLock(_operationLockPath);
        LicenseLeaseStatus previousStatus;
        string? previousProductKeyHash;
        long operationGeneration;
        await using (var stateLock = await TryAcquireLockAsync(ct))
        {
            if (stateLock is null || !TryReadState(out var state, acquireLock: true))
            {
                return false;
            }

            Normalize(state);
            PruneInactiveInstances(state);
            RecoverAbandonedOperation(state);

            if (IsTransitionInProgress(state))
            {
                return false;
            }

            previousStatus = state.Status;
            previousProductKeyHash = state.ProductKeyHash;
            operationLifetime.Acquire();
            state.Operation = new LicenseLeaseOperation
            {
                ProcessId = _processId,
                ProcessStartedUtc = _processStartedUtc,
                UsesOperationLock = true,
                PreviousStatus = previousStatus,
                PreviousProductKeyHash = previousProductKeyHash
            };
            operationGeneration = ++state.Generation;
            state.Status = LicenseLeaseStatus.Changing;
            state.ProductKeyHash = HashProductKey(productKey);
            WriteState(state);
        }

        bool success;
        try
        {
            success = await changeProductKey(ct);
        }
        catch
        {
            await RestoreCheckoutStateAsync(previousStatus, previousProductKeyHash, operationGeneration,
                LicenseLeaseStatus.Changing, ct);
            throw;
        }

        using var completionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var lockStream = await TryAcquireLockAsync(completionTimeout.Token);
        if (lockStream is null || !TryReadState(out var completedState, acquireLock: false))
        {
            return false;
        }

        Normalize(completedState);
        PruneInactiveInstances(completedState);
        if (!IsCurrentOperation(completedState, operationGeneration, LicenseLeaseStatus.Changing))
        {
            _registered = false;
            return false;
        }

        if (success)
        {
            completedState.Status = LicenseLeaseStatus.CheckedIn;
            completedState.Instances.Clear();
            completedState.IsForcedOverride = false;
            _registered = false;
        }
        else
        {
            // Some product-key spoof failures are documented not to revoke the old key's checkout.
            // Preserve the verified previous state rather than incorrectly reporting an empty lease.
            completedState.Status = previousStatus;
            completedState.ProductKeyHash = previousProductKeyHash;
            _registered = completedState.Instances.Any(instance => instance.InstanceId == _instanceId);
        }

        completedState.Operation = null;
        WriteState(completedState);
        return success;
    }

    /// <summary>
    /// Refreshes only when this instance is a member of a CheckedOut lease for the same key; the
    /// refresh callback runs without the lock and is followed by a locked update of this instance's
    /// entry.
    /// </summary>
    public async Task TryRefreshAsync(string productKey, Func<CancellationToken, Task> refresh, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        ThrowIfDisposed();

        var canRefresh = await CanRefreshAsync(productKey, ct);

        if (!canRefresh)
        {
            return;
        }

        // Network work is intentionally outside the shared-file lock. Only one web update loop
        // exists per process, so timer reentry is still impossible even though multiple processes
        // can refresh the shared token file.
        await refresh(ct);
        // Rechecks membership under the lock after the network call, because the lease may have
        // changed while refresh ran.
        await RefreshCurrentInstanceAsync(productKey, ct);
    }

    /// <summary>
    /// Same flow as TryRefreshAsync, additionally gated on HasAllLicenseArtifacts being false.
    /// </summary>
    public async Task TryRefreshAfterLicenseArtifactDeletionAsync(
        string productKey,
        Func<CancellationToken, Task> refresh,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(refresh);
        ThrowIfDisposed();

        // Short-circuit: the locked state read only happens when artifacts are missing.
        var shouldRefresh = !HasAllLicenseArtifacts && await CanRefreshAsync(productKey, ct);
        if (!shouldRefresh)
        {
            return;
        }

        await refresh(ct);
        await RefreshCurrentInstanceAsync(productKey, ct);
    }

    /// <summary>
    /// Locked membership check shared by both refresh paths; it writes the state back only when
    /// refresh is refused, persisting any pruning done here.
    /// </summary>
    private async Task<bool> CanRefreshAsync(string productKey, CancellationToken ct)
    {
        await using var stateLock = await TryAcquireLockAsync(ct);
        if (stateLock is null || !TryReadState(out var state, acquireLock: true))
        {
            return false;
        }

        Normalize(state);
        PruneInactiveInstances(state);
        var productKeyHash = HashProductKey(productKey);
        var canRefresh = state.Status == LicenseLeaseStatus.CheckedOut &&
                         string.Equals(state.ProductKeyHash, productKeyHash, StringComparison.Ordinal) &&
                         state.Instances.Any(instance => instance.InstanceId == _instanceId);

        // Persist any pruning from the authoritative state read. A status-only read can prune
        // exited instances so new startup validation sees the same inactive-instance view that a
        // refresh would see; without this write that stale view would return until the next update.
        if (!canRefresh)
        {
            WriteState(state);
        }

        return canRefresh;
    }

    /// <summary>
    /// Rewrites this instance's entry with a fresh LastSeenUtc when it is still a member; otherwise
    /// it only persists pruning. It never adds an entry that was not already present.
    /// </summary>
    private async Task RefreshCurrentInstanceAsync(string productKey, CancellationToken ct)
    {
        await using var stateLock = await TryAcquireLockAsync(ct);
        if (stateLock is null || !TryReadState(out var state, acquireLock: true))
        {
            return;
        }

        Normalize(state);
        PruneInactiveInstances(state);
        var productKeyHash = HashProductKey(productKey);
        // Testing membership by instance id keeps a refresh from re-adding an instance that a
        // check-in removed while the refresh callback ran.
        if (state.Status != LicenseLeaseStatus.CheckedOut ||
            !string.Equals(state.ProductKeyHash, productKeyHash, StringComparison.Ordinal) ||
            !state.Instances.Any(instance => instance.InstanceId == _instanceId))
        {
            WriteState(state);
            return;
        }

        // AddOrRefreshCurrentInstance replaces the whole entry, so process id, start time and
        // LastSeenUtc are all rewritten.
        AddOrRefreshCurrentInstance(state);
        WriteState(state);
    }

    /// <summary>
    /// Removes only this instance's entry, with no server call and no status change. It does
    /// nothing when disposed or not registered.
    /// </summary>
    public void UnregisterInstance()
    {
        if (_disposed || !_registered)
        {
            return;
        }

        try
        {
            // A synchronous lock with the 100 ms budget; a timeout or unreadable state returns
            // without changes and leaves _registered true.
            using var stateLock = TryAcquireLock(ExitUnregisterLockTimeout);
            if (stateLock is null || !TryReadState(out var state, acquireLock: true))
            {
                return;
            }

            Normalize(state);
            PruneInactiveInstances(state);
            state.Instances.RemoveAll(instance => instance.InstanceId == _instanceId);
            WriteState(state);
            // Cleared only after the write succeeds; a thrown write is caught below and leaves the
            // flag set.
            _registered = false;
        }
        catch (Exception ex)
        {
            // Exit cleanup is advisory. Persisted heartbeat/process validation will prune this
            // instance later, so an inaccessible lease file must not keep the desktop process open.
            _logger.LogWarning(ex, "Failed to unregister the local license instance");
        }
    }

    /// <summary>
    /// Stops the timer and watchers, then unregisters; _disposed is set last because
    /// UnregisterInstance returns early once it is true.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _heartbeatTimer.Dispose();
        foreach (var watcher in _licenseArtifactWatchers)
        {
            watcher.Dispose();
        }
        UnregisterInstance();
        _disposed = true;
    }

    /// <summary>
    /// Timer callback: signals missing artifacts, then updates LastSeenUtc on this instance's
    /// existing entry under the lock. Failures are logged at debug level and the next tick tries
    /// again.
    /// </summary>
    private void Heartbeat()
    {
        if (_disposed || !_registered)
        {
            return;
        }

        try
        {
            if (!HasAllLicenseArtifacts)
            {
                SignalLicenseArtifactDeleted();
            }

            WithExclusiveState(state =>
            {
                Normalize(state);
                PruneInactiveInstances(state);
                // A missing entry, for example after another process's check-in cleared Instances,
                // stays missing; the heartbeat never re-adds it.
                var current = state.Instances.FirstOrDefault(instance => instance.InstanceId == _instanceId);
                if (current is not null)
                {
                    current.LastSeenUtc = DateTime.UtcNow;
                }

                return 0;
            });
        }
        catch (Exception ex)
        {
            // A heartbeat should never take down the desktop process. The persisted process ID
            // and start time prevent permanently stale instances if a later tick also fails.
            _logger.LogDebug(ex, "Failed to update the local license lease heartbeat");
        }
    }

    /// <summary>
    /// Creates one watcher per artifact path, filtered to that exact file name. Paths without a
    /// directory or file name are skipped, and a watcher that cannot start is logged and skipped.
    /// </summary>
    private void StartLicenseArtifactWatchers()
    {
        foreach (var artifactPath in _licenseArtifactPaths)
        {
            var directory = Path.GetDirectoryName(artifactPath);
            var fileName = Path.GetFileName(artifactPath);
            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
            {
                continue;
            }

            try
            {
                // Creating the directory lets the watcher start before the artifact file exists.
                Directory.CreateDirectory(directory);
                var watcher = new FileSystemWatcher(directory, fileName)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true
                };
                // NotifyFilter also includes size and write changes, but only Deleted and Renamed
                // have handlers, so edits to the file do not raise the event.
                watcher.Deleted += OnLicenseArtifactDeleted;
                watcher.Renamed += OnLicenseArtifactRenamed;
                watcher.Error += OnLicenseArtifactWatcherError;
                _licenseArtifactWatchers.Add(watcher);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not watch cached license artifact at {LicenseArtifactPath}", artifactPath);
            }
        }
    }

    private void OnLicenseArtifactDeleted(object sender, FileSystemEventArgs e)
        => SignalLicenseArtifactDeleted();

    /// <summary>
    /// Any rename event for the watched name is treated the same as a deletion.
    /// </summary>
    private void OnLicenseArtifactRenamed(object sender, RenamedEventArgs e)
        => SignalLicenseArtifactDeleted();

    /// <summary>
    /// A watcher error may mean events were lost, so presence is rechecked directly instead of
    /// assumed.
    /// </summary>
    private void OnLicenseArtifactWatcherError(object sender, ErrorEventArgs e)
    {
        _logger.LogWarning(e.GetException(), "The cached license artifact watcher failed");
        if (!HasAllLicenseArtifacts)
        {
            SignalLicenseArtifactDeleted();
        }
    }

    private void SignalLicenseArtifactDeleted()
        => LicenseArtifactDeleted?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Runs operation on the state under the synchronous lock and always writes the state back
    /// afterwards. On lock timeout or an unreadable state it returns default without calling
    /// operation.
    /// </summary>
    private T WithExclusiveState<T>(Func<LicenseLeaseState, T> operation)
    {
        using var stateLock = TryAcquireLock();
        if (stateLock is null || !TryReadState(out var state, acquireLock: true))
        {
            return default!;
        }

        var result = operation(state);
        WriteState(state);
        return result;
    }

    /// <summary>
    /// Polls by opening the lock file with FileShare.None; any IOException is treated as contention
    /// and retried, while other exceptions propagate. It blocks the thread between attempts; with
    /// the defaults of 15 s and 50 ms that is roughly 300 attempts.
    /// </summary>
    private FileStream? TryAcquireLock(TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? LockTimeout);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                // The returned stream is the lock itself; disposing it releases the file for other
                // processes.
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                Thread.Sleep(LockRetryDelay);
            }
        }

        _logger.LogWarning("Timed out acquiring the shared license lease lock");
        return null;
    }

    /// <summary>
    /// Async counterpart with a fixed fifteen-second deadline; cancellation throws
    /// OperationCanceledException, either at the loop check or during the delay, rather than
    /// returning null.
    /// </summary>
    private async Task<FileStream?> TryAcquireLockAsync(CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + LockTimeout;
        while (DateTime.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                return new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                await Task.Delay(LockRetryDelay, ct);
            }
        }

        _logger.LogWarning("Timed out acquiring the shared license lease lock");
        return null;
    }

    /// <summary>
    /// Writes to a uniquely named temporary file, flushes it to disk, then moves it over the state
    /// file, so the state file is replaced by a fully written file instead of being written in
    /// place. IO and access failures restart the whole sequence until the five-second deadline.
    /// </summary>
    private void WriteState(LicenseLeaseState state)
    {
        var deadline = DateTime.UtcNow + StateWriteTimeout;
        while (true)
        {
            // A fresh name on every attempt keeps concurrent writers, and retries of this one,
            // from ever sharing a temporary file with CreateNew.
            var tempPath = $"{_statePath}.{Guid.NewGuid():N}.tmp";
            try
            {
                using (var stream = new FileStream(
                           tempPath,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None))
                {
                    JsonSerializer.Serialize(stream, state, new JsonSerializerOptions { WriteIndented = true });
                    stream.Flush(flushToDisk: true);
                }

                // Overwrite replaces the existing state file; if the move fails, the finally below
                // removes the temporary file.
                File.Move(tempPath, _statePath, overwrite: true);
                return;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                if (DateTime.UtcNow >= deadline)
                {
                    throw;
                }

                // The desktop and ASP.NET applications can publish their own immutable temporary
                // file at the same time. Retry the complete temp+move sequence rather than letting
                // one process lose its heartbeat to the other process' transient destination lock.
                Thread.Sleep(LockRetryDelay);
            }
            finally
            {
                // After a successful move the temporary path no longer exists, so this only
                // deletes files left by a failed attempt.
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }

    /// <summary>
    /// Rolls back a transition whose callback threw, only if the file still shows this operation's
    /// generation and transition status. It uses its own two-second lock budget.
    /// </summary>
    private async Task RestoreCheckoutStateAsync(
        LicenseLeaseStatus previousStatus,
        string? previousProductKeyHash,
        long operationGeneration,
        LicenseLeaseStatus transitionStatus,
        CancellationToken ct)
    {
        using var recoveryTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var stateLock = await TryAcquireLockAsync(recoveryTimeout.Token);
        if (stateLock is null || !TryReadState(out var state, acquireLock: true))
        {
            return;
        }

        Normalize(state);
        PruneInactiveInstances(state);
        if (!IsCurrentOperation(state, operationGeneration, transitionStatus))
        {
            return;
        }

        state.Status = previousStatus;
        state.ProductKeyHash = previousProductKeyHash;
        // Registration follows whether this instance's entry is in the file, and Generation is not
        // bumped on rollback.
        _registered = state.Instances.Any(instance => instance.InstanceId == _instanceId);
        state.Operation = null;
        WriteState(state);
    }

    /// <summary>
    /// Exit-path rollback: like RestoreCheckoutStateAsync for Revoking, but it also re-adds this
    /// instance and marks it registered, since phase one of the exit removed it.
    /// </summary>
    private async Task RestoreFinalInstanceStateAsync(
        LicenseLeaseStatus previousStatus,
        string? previousProductKeyHash,
        long operationGeneration,
        CancellationToken ct)
    {
        using var recoveryTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var stateLock = await TryAcquireLockAsync(recoveryTimeout.Token);
        if (stateLock is null || !TryReadState(out var state, acquireLock: true))
        {
            return;
        }

        Normalize(state);
        PruneInactiveInstances(state);
        if (!IsCurrentOperation(state, operationGeneration, LicenseLeaseStatus.Revoking))
        {
            return;
        }

        // A server-side checkout failure does not prove this process no longer has a valid cached
        // license. Restore it as a registered user rather than leaving the running app without its
        // shared-lease registration after declining the exit check-in.
        state.Status = previousStatus;
        state.ProductKeyHash = previousProductKeyHash;
        AddOrRefreshCurrentInstance(state);
        _registered = true;
        state.Operation = null;
        WriteState(state);
    }

    /// <summary>
    /// Removes every other instance whose process is gone or whose start time differs; this
    /// instance's own entry is never pruned here.
    /// </summary>
    private void PruneInactiveInstances(LicenseLeaseState state)
    {
        state.Instances.RemoveAll(instance =>
            instance.InstanceId != _instanceId && !IsProcessStillRunning(instance));
    }

    /// <summary>
    /// An entry counts as running only if a process with its id exists, has not exited and started
    /// within one second of the recorded time. A 0.7 s difference matches, while a reused id from a
    /// process started 5 s later does not.
    /// </summary>
    private static bool IsProcessStillRunning(LicenseLeaseInstance instance)
    {
        try
        {
            using var process = Process.GetProcessById(instance.ProcessId);
            // Duration takes the absolute difference, so an earlier or later reading is compared
            // the same way.
            return !process.HasExited &&
                   (GetProcessStartTimeUtc(process) - instance.ProcessStartedUtc).Duration() < TimeSpan.FromSeconds(1);
        }
        catch (Exception)
        {
            // Access or timing failures are treated as gone. Otherwise one unreadable process
            // could keep a stale lease live indefinitely.
            return false;
        }
    }

    /// <summary>
    /// Removing before adding keeps at most one entry per instance id.
    /// </summary>
    private void AddOrRefreshCurrentInstance(LicenseLeaseState state)
    {
        state.Instances.RemoveAll(instance => instance.InstanceId == _instanceId);
        state.Instances.Add(new LicenseLeaseInstance
        {
            InstanceId = _instanceId,
            ProcessId = _processId,
            ProcessStartedUtc = _processStartedUtc,
            LastSeenUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Stamps schema version 1 and replaces a missing Instances list, so later code can use it
    /// without null checks.
    /// </summary>
    private static void Normalize(LicenseLeaseState state)
    {
        state.SchemaVersion = 1;
        state.Instances ??= [];
    }

    /// <summary>
    /// Clears a Changing or Revoking status whose owner is gone. With UsesOperationLock the
    /// operation lock decides liveness; otherwise the recorded process id and start time do. A
    /// missing Operation record is treated as abandoned.
    /// </summary>
    private void RecoverAbandonedOperation(LicenseLeaseState state)
    {
        if (!IsTransitionInProgress(state))
        {
            return;
        }

        var operation = state.Operation;
        if (operation is not null
            && (operation.UsesOperationLock
                    ? LicenseLeaseOperationLock.IsHeld(_operationLockPath)
                    : IsProcessStillRunning(new LicenseLeaseInstance
                    {
                        ProcessId = operation.ProcessId,
                        ProcessStartedUtc = operation.ProcessStartedUtc
                    })))
        {
            return;
        }

        // The owning process is gone before it could publish its result. Restore the previously
        // observed state and increment the generation so a delayed response from that process
        // cannot apply its stale result.
        state.Status = operation?.PreviousStatus ?? LicenseLeaseStatus.Unknown;
        state.ProductKeyHash = operation?.PreviousProductKeyHash ?? state.ProductKeyHash;
        state.Operation = null;
        // Example: an abandoned operation published at Generation 8 leaves the file at 9, so its
        // owner's completion check against 8 fails.
        state.Generation++;
    }

    /// <summary>
    /// Applies a background result only if this process still owns the same checked-out lease.
    /// The callback runs inside the shared-state file lock so it cannot interleave with a user
    /// check-out/check-in or another client instance on the machine.
    /// </summary>
    public async Task<LicenseCheckoutResult?> RefreshWithResultAsync(
        string productKey,
        Func<CancellationToken, Task<LicenseCheckoutResult>> fetch,
        Func<LicenseCheckoutResult, LicenseCheckoutResult> commit,
        CancellationToken ct)
    {
        // Captured under the lock; the result applies later only if Generation is unchanged, so
        // any transition, adoption or recovery in between voids it.
        long generation;
        await using (var lockStream = await TryAcquireLockAsync(ct))
        {
            // A null return here means there is no eligible lease for this instance, and fetch is
            // never called.
            if (lockStream is null || !TryReadState(out var state, acquireLock: false) ||
                state.Status != LicenseLeaseStatus.CheckedOut ||
                state.ProductKeyHash != HashProductKey(productKey) ||
                !state.Instances.Any(instance => instance.InstanceId == _instanceId))
            {
                return null;
            }

            generation = state.Generation;
        }

        // fetch runs without the lock, so other processes can update the state while it is in
        // flight.
        var result = await fetch(ct);
        using var completionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await using var finalLockStream = await TryAcquireLockAsync(completionTimeout.Token);
        // Any change of generation, status or key hash since the first read returns null without
        // calling commit.
        if (finalLockStream is null ||
            !TryReadState(out var currentState, acquireLock: false) ||
            currentState.Generation != generation ||
            currentState.Status != LicenseLeaseStatus.CheckedOut ||
            currentState.ProductKeyHash != HashProductKey(productKey))
        {
            return null;
        }

        // commit runs under the lock, after the staleness checks have passed.
        result = commit(result);
        if (result.Outcome == LicenseCheckoutOutcome.ServerDenied)
        {
            currentState.Status = LicenseLeaseStatus.CheckedIn;
            currentState.Instances.Clear();
            _registered = false;
        }

        // Success or denial bumps Generation, for example 8 to 9, so another refresh that read 8
        // discards its result; other outcomes leave Generation unchanged.
        if (result.IsSuccess || result.Outcome == LicenseCheckoutOutcome.ServerDenied)
        {
            currentState.Generation++;
        }

        // The state is written back even for outcomes that change nothing.
        WriteState(currentState);
        return result;
    }

    /// <summary>
    /// Changing and Revoking are the only transition states; each public transition refuses to
    /// start while one of them survives recovery.
    /// </summary>
    private static bool IsTransitionInProgress(LicenseLeaseState state)
        => state.Status is LicenseLeaseStatus.Changing or LicenseLeaseStatus.Revoking;

    /// <summary>
    /// Both fields must match, because a recovery or a newer transition changes at least the
    /// generation.
    /// </summary>
    private static bool IsCurrentOperation(
        LicenseLeaseState state,
        long operationGeneration,
        LicenseLeaseStatus transitionStatus)
        => state.Generation == operationGeneration && state.Status == transitionStatus;

    /// <summary>
    /// Only a lowercase hex SHA-256 of the UTF-8 key is stored, always 64 characters; null, empty
    /// and whitespace keys map to an empty string.
    /// </summary>
    private static string HashProductKey(string? productKey)
        => string.IsNullOrWhiteSpace(productKey)
               ? string.Empty
               : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(productKey))).ToLowerInvariant();

    /// <summary>
    /// If the start time cannot be read, the current time is returned instead; for an instance
    /// recorded earlier, the one-second comparison in IsProcessStillRunning then fails.
    /// </summary>
    private static DateTime GetProcessStartTimeUtc(Process process)
    {
        try
        {
            return process.StartTime.ToUniversalTime();
        }
        catch (Exception)
        {
            return DateTime.UtcNow;
        }
    }

    private void ThrowIfDisposed()
        => ObjectDisposedException.ThrowIf(_disposed, this);
}
