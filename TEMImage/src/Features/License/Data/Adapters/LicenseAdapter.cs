using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using LicenseSystem.NetAPI;
using LicenseSystem.NetAPI.EndPoints;
using LicenseSystem.NetAPI.MachineInfo;
using LicenseSystem.NetAPI.Responses;
using TEMImage.Features.License.Domain;
using TEMImage.Features.License.Domain.Interfaces;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Features.License.Settings;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.License.Data.Adapters;

/// <summary>
/// Adapter for LicenseSystem.NetAPI.License.
/// Wraps the LicenseSystem.NetAPI.License class to provide a more convenient API for TEMImage.
/// </summary>
public class LicenseAdapter : LicenseSystem.NetAPI.License, ILicenseApi
{
    /// <summary>
    /// Problem reporting is capped per adapter instance. At most 10 reports can be outstanding or
    /// delivered at once, and 30 attempts are allowed in total. A failed send gives back its slot
    /// under the first cap but never under the second.
    /// </summary>
    private readonly ILogger<LicenseAdapter> _logger;
    private readonly IApplicationVersionProvider _versionProvider;
    private LicenseDetails? _serverDetails;
    private string? _serverDetailsKey;
    private int _detailsVersion;
    private const int MaxProblemReports = 10;
    private const int MaxProblemReportAttempts = 30;
    private int _problemReportsSent;
    private int _problemReportAttempts;
    /// <summary>
    /// This is how long a report key that failed to send is ignored before it may be tried again.
    /// Timestamps in the failure map come from Stopwatch ticks, so changes to the wall clock do not
    /// affect the wait.
    /// </summary>
    internal TimeSpan ProblemReportRetryDelay { get; set; } = TimeSpan.FromMinutes(5);
    private readonly object _problemReportLock = new();
    private readonly HashSet<string> _reportedProblems = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _failedProblemReports = new(StringComparer.Ordinal);
    /// <summary>
    /// Cached server details count only while the key they were fetched for is still the active
    /// product key. After a key change, the date properties fall back to the library's local expiry
    /// values.
    /// </summary>
    private LicenseDetails? CurrentServerDetails => _serverDetailsKey == ProductKey ? _serverDetails : null;

    /// <summary>
    /// Creates a new instance of <see cref="LicenseAdapter"/>.
    /// </summary>
    /// <param name="settings">License server settings.</param>
    /// <param name="loggerFactory">Factory for creating loggers.</param>
    /// <param name="versionProvider">Version provider for support checks.</param>
    public LicenseAdapter(
        ISettingReader<LicenseSettings> settings,
        ILoggerFactory loggerFactory,
        IApplicationVersionProvider versionProvider,
        PrefetchedMachineIdentifier machineIdentifier)
        : this(
            settings,
            loggerFactory,
            versionProvider,
            new HttpEndPoint(),
            machineIdentifier,
            storage: null)
    {
    }

    internal LicenseAdapter(
        ISettingReader<LicenseSettings> settings,
        ILoggerFactory loggerFactory,
        IApplicationVersionProvider versionProvider,
        IEndPoint endpoint,
        IMachineIdentifier machineIdentifier,
        StorageManager? storage)
        : base(
            "TEMImage",
            settings.Value.ProductKey,
            endpoint,
            machineIdentifier,
            version: versionProvider.CurrentVersion.ToNormalizedString(),
            requestTimeoutMs: 6000,
            logger: loggerFactory.CreateLogger<LicenseAdapter>(),
            storage: storage)
    {
        _logger = loggerFactory.CreateLogger<LicenseAdapter>();
        _versionProvider = versionProvider;

        // A license that is already invalid or expired when the base class finishes loading gets
        // reported once at construction, before any caller touches the license state.
        if (StateOfLicense is State.Invalid or State.Expired)
            ReportLicenseProblem(
                StateOfLicense == State.Expired ? "StartupLicenseExpired" : "StartupLicenseInvalid",
                isLicenseState: true);
    }

    /// <summary>
    /// Sends an anonymous diagnostic report to the license server without this process holding a
    /// license seat. The server logs it, attributed to the product and this machine.
    /// </summary>
    public Task<bool> SendDiagnosticsAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string>? details = null,
        CancellationToken ct = default)
        => SendLogAsync(category, message, details, ct);

    private void ReportLicenseProblem(
        string category,
        LicenseCheckoutOutcome? outcome = null,
        string? error = null,
        bool isLicenseState = false)
    {
        // An explicit error wins over the library's current error message. If both are blank, the
        // message falls back to the state, so the report never goes out empty.
        var message = string.IsNullOrWhiteSpace(error) ? ErrorMessage : error;
        if (string.IsNullOrWhiteSpace(message))
            message = $"License is {StateOfLicense}.";
        // State reports are keyed by message alone, so the same state reached through different
        // categories is reported once. Other reports use "category|message" as the gate key but
        // also mark the bare message, which then suppresses a matching state report.
        var keys = isLicenseState ? new[] { message } : new[] { category + "|" + message, message };
        lock (_problemReportLock)
        {
            // Only the first key decides whether to skip. The extra bare-message key is just
            // marked here, so it never blocks a category report.
            if (_reportedProblems.Contains(keys[0]))
                return;
            if (_failedProblemReports.TryGetValue(keys[0], out var lastFailureTicks)
                && Stopwatch.GetElapsedTime(lastFailureTicks) < ProblemReportRetryDelay)
                return;

            // Both counters are reserved under the lock before the send starts. This means
            // concurrent callers cannot overshoot either cap.
            if (_problemReportsSent >= MaxProblemReports
                || _problemReportAttempts >= MaxProblemReportAttempts)
                return;

            _problemReportsSent++;
            _problemReportAttempts++;
            foreach (var key in keys)
                _reportedProblems.Add(key);
        }

        // Fire and forget: the caller does not wait for the network. Any failure is handled inside
        // SendProblemReportAsync, so nothing surfaces from the discarded task.
        _ = Task.Run(() => SendProblemReportAsync(keys, category, message, outcome));
    }

    /// <summary>
    /// Waiting for the server's answer can take the full request timeout; running on the
    /// thread pool keeps that wait off the caller's (possibly UI) thread.
    /// </summary>
    private async Task SendProblemReportAsync(
        string[] keys,
        string category,
        string message,
        LicenseCheckoutOutcome? outcome)
    {
        // Both a false result from the server and an exception leave this false. Either way, the
        // finally block releases the keys for a later retry.
        var sent = false;
        try
        {
            var details = new Dictionary<string, string>
            {
                ["OS"] = RuntimeInformation.OSDescription,
                ["OSArchitecture"] = RuntimeInformation.OSArchitecture.ToString(),
                ["Runtime"] = RuntimeInformation.FrameworkDescription
            };
            if (outcome is not null)
                details["Outcome"] = outcome.Value.ToString();

            sent = await SendLogAsync(category, message, details);
            _logger.LogDebug(
                "License problem report {Category} sent to the license server: {Sent}",
                category,
                sent);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex,
                "License problem report {Category} could not be sent",
                category);
        }
        finally
        {
            // This runs even when the send threw. Without it, a failed key would stay marked as
            // reported forever and its slot would never come back.
            if (!sent)
                ForgetProblemReport(keys);
        }
    }

    private void ForgetProblemReport(string[] keys)
    {
        // The failure time is taken once, so every key of this report starts its retry delay at
        // the same instant.
        var retryAfter = Stopwatch.GetTimestamp();
        lock (_problemReportLock)
        {
            // Only the sent counter is given back. The attempt counter stays spent, so repeated
            // failures end up stopping reports for good after 30 tries.
            _problemReportsSent--;
            foreach (var key in keys)
            {
                _reportedProblems.Remove(key);
                _failedProblemReports[key] = retryAfter;
            }
        }
    }

    /// <summary>
    /// Checks in the license to release the license seat.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if check-in succeeded; otherwise false.</returns>
    public async Task<bool> CheckInAsync(CancellationToken ct = default)
    {
        var result = await CheckinAsync(ct);
        if (result)
            _logger.LogInformation("License released");
        else
        {
            _logger.LogWarning("License release failed: {Error}", ErrorMessage);
            ReportLicenseProblem("ReleaseFailed");
        }

        return result;
    }

    /// <summary>
    /// Removes the checkout from this computer without notifying the license server.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if the remote checkout was removed or already missing; otherwise false.</returns>
    public async Task<bool> OverrideWithoutReleasingAsync(CancellationToken ct = default)
    {
        // The version bump and the cache clear happen before the await. Any GetDetailsAsync still
        // in flight will then see a changed version and throw its result away instead of restoring
        // stale details.
        Interlocked.Increment(ref _detailsVersion);
        _serverDetails = null;
        _serverDetailsKey = null;

        var result = await base.OverrideWithoutReleasingAsync(ct);
        if (result)
            _logger.LogInformation(
                "License removed from this computer without releasing it on the server");
        else
        {
            _logger.LogWarning("Removing the license without releasing it failed: {Error}",
                ErrorMessage);
            ReportLicenseProblem("RemoveWithoutReleaseFailed");
        }

        return result;
    }

    /// <summary>
    /// Checks out a seat from the license server.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if checkout succeeded; otherwise false.</returns>
    public Task<bool> CheckOutAsync(CancellationToken ct = default)
    {
        return CheckoutAsync(ct);
    }

    /// <summary>
    /// Checks out a seat from the license server and returns the detailed outcome of the request.
    /// </summary>
    /// <remarks>
    /// Use this over <see cref="CheckOutAsync" /> when the caller needs to react to the distinct
    /// outcomes (limit reached, unauthorized, license invalid, network error).
    /// </remarks>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The result of the checkout request.</returns>
    public async Task<LicenseCheckoutResult> CheckOutWithResultAsync(CancellationToken ct = default)
    {
        var result = await CheckoutWithResultAsync(ct);
        if (result.IsSuccess)
        {
            _logger.LogInformation("License activated ({Outcome})", result.Outcome);
            // After a successful activation, every earlier problem may be reported again, and
            // pending retry delays are dropped. The send caps are not reset.
            lock (_problemReportLock)
            {
                _reportedProblems.Clear();
                _failedProblemReports.Clear();
            }
        }
        else if (result.Outcome == LicenseCheckoutOutcome.Cancelled && ct.IsCancellationRequested)
            _logger.LogInformation("License activation was cancelled");
        else
        {
            _logger.LogWarning("License activation failed ({Outcome}): {Error}", result.Outcome,
                ErrorMessage);
            ReportLicenseProblem("ActivationFailed", result.Outcome);
        }

        return result;
    }

    /// <summary>
    /// Gets the license details from the server.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>License details if successful; otherwise null.</returns>
    public async Task<LicenseDetails?> GetDetailsAsync(CancellationToken ct = default)
    {
        try
        {
            // The key and version are captured before the request. If either has changed by the
            // time the answer arrives, null is returned, so details for an old key are never
            // cached under the new one.
            var requestedKey = ProductKey;
            var requestedVersion = Volatile.Read(ref _detailsVersion);
            var detailsResult = await GetLicenseDetailsAsync(ct);
            if (requestedKey != ProductKey
                || requestedVersion != Volatile.Read(ref _detailsVersion))
                return null;

            if (!detailsResult.IsSuccess)
            {
                _logger.LogWarning("Failed to get license details: {Error}",
                    detailsResult.GetError().ErrorMessage);
                return null;
            }

            var details = detailsResult.GetResult();

            // The key is written before the details. A reader in between sees null details for the
            // new key rather than old details under a matching key.
            _serverDetailsKey = requestedKey;
            _serverDetails = new LicenseDetails(
                details.ExpirationDate,
                details.SupportExpirationDate,
                details.NumberOfRegistrations,
                details.MaxActivations,
                details.LicenseType,
                details.OfflineValidityInDays,
                details.LicenseIdentifier,
                details.ActiveUsers,
                details.Permissions);

            return _serverDetails;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get license details");
            return null;
        }
    }

    /// <summary>
    /// Changes the product key.
    /// </summary>
    /// <param name="newKey">The new product key.</param>
    /// <returns>Error object.</returns>
    public Error ChangeProductKey(string? newKey)
    {
        try
        {
            base.ChangeProductKey(newKey, skipCheckout: true);
            // The bump comes after the base call, so a key change that throws leaves the cache and
            // any in-flight fetch untouched.
            Interlocked.Increment(ref _detailsVersion);
            _serverDetails = null;
            _serverDetailsKey = null;
            return Error.None();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to change product key");
            ReportLicenseProblem("ChangeProductKeyFailed", error: ex.Message);
            return Error.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Changes the product key asynchronously.
    /// </summary>
    /// <param name="newKey">The new product key.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Error object.</returns>
    public async Task<Error> ChangeProductKeyAsync(string? newKey, CancellationToken ct = default)
    {
        try
        {
            await base.ChangeProductKeyAsync(newKey, ct, skipCheckout: true);
            Interlocked.Increment(ref _detailsVersion);
            _serverDetails = null;
            _serverDetailsKey = null;
            return Error.None();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to change product key");
            ReportLicenseProblem("ChangeProductKeyFailed", error: ex.Message);
            return Error.Failure(ex.Message);
        }
    }

    /// <summary>
    /// Gets a typed permission value.
    /// </summary>
    /// <typeparam name="T">The permission type.</typeparam>
    /// <param name="permissionName">The permission name.</param>
    /// <returns>The permission value or default.</returns>
    public T? GetPermission<T>(string permissionName)
    {
        return base.GetPermission<T>(permissionName);
    }

    /// <summary>
    /// Gets the license expiration date.
    /// </summary>
    public DateTime ExpirationDate => CurrentServerDetails?.ExpirationDate ?? ExpiryTime();

    /// <summary>
    /// Gets the support expiry date.
    /// </summary>
    public DateTime SupportExpiryDate =>
        CurrentServerDetails?.SupportExpirationDate ?? SupportAndUpdateExpiryTime();

    /// <summary>
    /// Indicates whether support is currently active (current version is within supported range).
    /// </summary>
    public bool IsSupportActive =>
        _versionProvider.CurrentVersion <= _versionProvider.GetMaxSupportedVersion(SupportExpiryDate);

    /// <summary>
    /// Indicates whether the current license is valid.
    /// </summary>
    public bool IsCurrentLicenseValid
    {
        get
        {
            // Reading this property has a side effect: a failed check may queue a rate-limited
            // problem report.
            var isValid = CheckLicense();
            if (!isValid)
                ReportLicenseInErrorState();
            return isValid;
        }
    }

    bool ILicenseApi.IsCheckedOut
    {
        get
        {
            var isCheckedOut = IsCheckedOut;
            if (!isCheckedOut)
                ReportLicenseInErrorState();
            return isCheckedOut;
        }
    }

    /// <summary>
    /// Gets the license error message.
    /// </summary>
    public string ErrorMessage => LicenseErrorMessage();

    public string ProductKeyInvalidationMessage => base.ProductKeyInvalidationMessage;

    /// <summary>
    /// Gets the current license state.
    /// </summary>
    public State LicenseStatus
    {
        get
        {
            // Every read of the state may queue a report. The dedupe and caps keep repeated
            // polling from flooding the server.
            ReportLicenseInErrorState();
            return StateOfLicense;
        }
    }

    private void ReportLicenseInErrorState()
    {
        var state = StateOfLicense;
        if (state is State.Invalid or State.Expired)
            ReportLicenseProblem(
                state == State.Expired ? "LicenseExpired" : "LicenseValidationFailed",
                isLicenseState: true);
    }

    event EventHandler? ILicenseApi.ReactivationRequired
    {
        add => base.ReactivationRequired += value;
        remove => base.ReactivationRequired -= value;
    }

    Task<LicenseExitCheckInResult> ILicenseApi.CheckInWhenLastInstanceAsync(CancellationToken ct)
        => base.CheckInWhenLastInstanceAsync(ct);

    Task ILicenseApi.TryRefreshAsync(CancellationToken ct) => base.TryRefreshAsync(ct);

    void ILicenseApi.SetLicenseExpiredCallback(Action callback) => base.SetLicenseExpiredCallback(callback);

    string ILicenseApi.ProductKey => base.ProductKey;
}
