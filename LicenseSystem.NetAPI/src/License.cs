using System.IdentityModel.Tokens.Jwt;
using System.Text.Json;

using LicenseSystem.NetAPI.EndPoints;
using LicenseSystem.NetAPI.MachineInfo;
using LicenseSystem.NetAPI.Responses;
using LicenseSystem.NetAPI.Utils;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.IdentityModel.Tokens;

namespace LicenseSystem.NetAPI;

/// <summary>
/// Online licence client. It checks a licence out from the licence server, keeps the signed licence
/// text on this computer, renews its lease, checks it in again and sends log entries. Every change
/// to the shared lease goes through <see cref="LicenseLeaseCoordinator"/>, so several instances on
/// one computer share one checkout.
/// </summary>
public class License : IDisposable
{
    public enum State { CheckedIn, CheckedOut, Expired, Invalid, Error }

    private const string CheckoutRoute = "api/license/checkout";
    private const string LeaseRoute = "api/license/lease";
    private const string CheckInRoute = "api/license/checkin";
    private const string DetailsRoute = "api/license/details";
    private const string LogRoute = "api/license/log";
    private const string MachineClaim = "uid";
    private const string SupportExpiryClaim = "support_exp";
    private const string NoKeyForActivation = "Enter an online product key before activating a license.";
    private const string NoKeyForCheckout = "Enter an online product key before checking out a license.";
    private const string NoKeyForRelease = "No stored online product key is available to release.";
    private const string NoKeyConfigured = "No online product key is configured.";
    private static readonly TimeSpan LeaseRefreshInterval = TimeSpan.FromSeconds(60);
    private static readonly JsonSerializerOptions ReadOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The licence server's public signing key belongs to the server, which this build does not
    /// have. With no trusted key no licence text verifies, so the licence check stays in force.
    /// </summary>
    private static readonly IReadOnlyList<SecurityKey> ServerSigningKeys = [];

    private readonly string _type;
    private readonly IEndPoint _endPoint;
    private readonly IMachineIdentifier _machineIdentifier;
    private readonly string _version;
    private readonly int _requestTimeoutMs;
    private readonly ILogger _logger;
    private readonly StorageManager _storage;
    private readonly LicenseLeaseCoordinator _coordinator;
    private readonly LicenseRefreshScheduler _refreshScheduler;
    private readonly object _sync = new();
    private LicenseState _state = new();
    private JwtSecurityToken? _token;
    private Action? _licenseExpiredCallback;

    public License(
        string type,
        string productKey,
        IEndPoint endPoint,
        IMachineIdentifier machineIdentifier,
        string version = "",
        int requestTimeoutMs = 10000,
        ILogger? logger = null,
        StorageManager? storage = null)
    {
        _type = type;
        ProductKey = productKey ?? string.Empty;
        _endPoint = endPoint;
        _machineIdentifier = machineIdentifier;
        _version = version;
        _requestTimeoutMs = requestTimeoutMs;
        _logger = logger ?? NullLogger.Instance;
        _storage = storage ?? new StorageManager(type);

        RestoreCheckInBackup();
        _coordinator = new LicenseLeaseCoordinator(_storage, _logger);
        _coordinator.LicenseArtifactDeleted += OnLicenseArtifactDeleted;
        _coordinator.RegisterInstance(_storage.HasUsableLicenseArtifact(), ProductKey);
        CheckLicense();
        _refreshScheduler = new LicenseRefreshScheduler(TryRefreshAsync, LeaseRefreshInterval);
    }

    /// <summary>
    /// Raised when the checked-out licence is lost: its lease was refused, or its file went and
    /// could not be fetched again.
    /// </summary>
    public event EventHandler? ReactivationRequired;

    public string ProductKey { get; private set; }

    public State StateOfLicense => _state.Status;

    public string? ProductKeyInvalidationMessage => _state.ProductKeyInvalidationMessage;

    public bool IsCheckedOut => CheckLicense();

    public string LicenseErrorMessage() => _state.ErrorMessage;

    public void SetLicenseExpiredCallback(Action callback) => _licenseExpiredCallback = callback;

    /// <summary>
    /// MinValue when no verified licence is held.
    /// </summary>
    public DateTime ExpiryTime() => _token?.ValidTo ?? DateTime.MinValue;

    public DateTime SupportAndUpdateExpiryTime()
    {
        var claim = _token?.Claims.FirstOrDefault(c => c.Type == SupportExpiryClaim)?.Value;
        return long.TryParse(claim, out var seconds)
                   ? DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime
                   : DateTime.MinValue;
    }

    /// <summary>
    /// Reads a permission claim of the verified licence; default when there is none. A value that
    /// is not a T throws.
    /// </summary>
    public T? GetPermission<T>(string permissionName)
    {
        var value = _token?.Claims.FirstOrDefault(c => c.Type == permissionName)?.Value;
        if (value is null)
        {
            return default;
        }

        return typeof(T) == typeof(string) ? (T)(object)value : JsonSerializer.Deserialize<T>(value);
    }

    /// <summary>
    /// Verifies the stored licence and this process' share of the lease, and updates the state. The
    /// message changes only with the state, so an error from the last request stays readable.
    /// </summary>
    public bool CheckLicense()
    {
        var licenseText = _storage.ReadLicenseText();
        JwtSecurityToken? token = null;
        var expired = false;
        State state;
        string message;
        if (string.IsNullOrWhiteSpace(licenseText))
        {
            // A failed request keeps its Error state; a licence that went is simply checked in.
            (state, message) = (_state.Status == State.Error ? State.Error : State.CheckedIn, string.Empty);
        }
        else if (!TryVerify(licenseText, out token, out expired, out message))
        {
            state = expired ? State.Expired : State.Invalid;
        }
        else if (!_coordinator.IsCurrentLeaseValid(true, ProductKey))
        {
            (state, message) = (State.CheckedIn, "The license lease is no longer held by this program.");
            token = null;
        }
        else
        {
            state = State.CheckedOut;
        }

        lock (_sync)
        {
            _token = token;
            if (_state.Status != state)
            {
                SetState(state, message);
            }
        }

        if (expired)
        {
            _licenseExpiredCallback?.Invoke();
        }

        return state == State.CheckedOut;
    }

    public async Task<bool> CheckoutAsync(CancellationToken ct = default)
        => (await CheckoutWithResultAsync(ct)).IsSuccess;

    public async Task<LicenseCheckoutResult> CheckoutWithResultAsync(CancellationToken ct = default)
    {
        var productKey = ProductKey;
        if (string.IsNullOrWhiteSpace(productKey))
        {
            var error = LicenseErrorResponse.ClientError(NoKeyForCheckout);
            SetState(State.Error, error.ErrorMessage);
            return LicenseCheckoutResult.InvalidRequest(error);
        }

        // A licence that still verifies is reused; otherwise the server is asked for a new one.
        var result = await _coordinator.CheckOutWithResultAsync(
            productKey,
            _ => Task.FromResult(CheckLicense()),
            token => RequestLicenseAsync(CheckoutRoute, productKey, token),
            ct,
            CommitLicense);
        if (result.IsSuccess)
        {
            _state.ProductKeyInvalidationMessage = null;
            CheckLicense();
        }
        else
        {
            ApplyFailure(result, State.Error);
        }

        return result;
    }

    /// <summary>
    /// Renews the lease of the checked-out licence. A refusal removes the licence and raises
    /// <see cref="ReactivationRequired"/>; an unreachable server leaves it in use offline.
    /// </summary>
    public async Task TryRefreshAsync(CancellationToken ct = default)
    {
        var productKey = ProductKey;
        if (string.IsNullOrWhiteSpace(productKey))
        {
            return;
        }

        var result = await _coordinator.RefreshWithResultAsync(
            productKey, token => RequestLicenseAsync(LeaseRoute, productKey, token), CommitLicense, ct);
        if (result is null)
        {
            return;
        }

        if (result.Outcome == LicenseCheckoutOutcome.ServerDenied)
        {
            ApplyFailure(result, State.Error);
            ReactivationRequired?.Invoke(this, EventArgs.Empty);
            return;
        }

        if (!result.IsSuccess)
        {
            _logger.LogWarning("License lease renewal failed ({Outcome}): {Error}",
                result.Outcome, result.Error?.ErrorMessage);
        }

        CheckLicense();
    }

    public async Task<bool> CheckinAsync(CancellationToken ct = default)
    {
        var productKey = ProductKey;
        if (string.IsNullOrWhiteSpace(productKey))
        {
            SetError(NoKeyForRelease);
            return false;
        }

        return await _coordinator.CheckInAsync(productKey, token => CheckInAtServerAsync(productKey, token), ct);
    }

    /// <summary>
    /// Releases the licence at the server only when no other instance on this computer uses it.
    /// </summary>
    public Task<LicenseExitCheckInResult> CheckInWhenLastInstanceAsync(CancellationToken ct = default)
    {
        var productKey = ProductKey;
        return _coordinator.CheckInWhenLastInstanceAsync(
            productKey, token => CheckInAtServerAsync(productKey, token), ct);
    }

    /// <summary>
    /// Removes the licence from this computer without telling the server, which keeps the seat
    /// until it is released there.
    /// </summary>
    public async Task<bool> OverrideWithoutReleasingAsync(CancellationToken ct = default)
    {
        var removed = await _coordinator.OverrideCheckInAsync(ProductKey, _ =>
        {
            _storage.DeleteLicense();
            SetState(State.CheckedIn, string.Empty);
            return Task.FromResult(true);
        }, ct);
        if (!removed)
        {
            SetError("The license could not be removed from this computer.");
        }

        return removed;
    }

    public void ChangeProductKey(string? newKey, bool skipCheckout = false)
        => Task.Run(() => ChangeProductKeyAsync(newKey, CancellationToken.None, skipCheckout)).GetAwaiter().GetResult();

    /// <summary>
    /// Switches to another product key. A licence held under the old key is checked in at the
    /// server first; when that fails the old key stays and this throws.
    /// </summary>
    public async Task ChangeProductKeyAsync(string? newKey, CancellationToken ct = default, bool skipCheckout = false)
    {
        if (string.IsNullOrWhiteSpace(newKey))
        {
            throw new ArgumentException(NoKeyForActivation, nameof(newKey));
        }

        var oldKey = ProductKey;
        if (string.Equals(oldKey, newKey, StringComparison.Ordinal))
        {
            return;
        }

        var changed = await _coordinator.ChangeProductKeyAsync(newKey, async token =>
        {
            if (_storage.HasUsableLicenseArtifact() && !await CheckInAtServerAsync(oldKey, token))
            {
                return false;
            }

            ProductKey = newKey;
            SetState(State.CheckedIn, string.Empty);
            _state.ProductKeyInvalidationMessage = null;
            return true;
        }, ct);
        if (!changed)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(LicenseErrorMessage())
                                                    ? "The product key could not be changed."
                                                    : LicenseErrorMessage());
        }

        if (!skipCheckout)
        {
            await CheckoutWithResultAsync(ct);
        }
    }

    public async Task<LicenseResult<LicenseDetailsResponse>> GetLicenseDetailsAsync(CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(ProductKey))
        {
            return LicenseResult<LicenseDetailsResponse>.Failure(LicenseErrorResponse.ClientError(NoKeyConfigured));
        }

        var result = await PostAsync(DetailsRoute, CreateRequestJson(ProductKey), ct);
        if (!result.IsSuccess)
        {
            return LicenseResult<LicenseDetailsResponse>.Failure(result.Error!);
        }

        try
        {
            var details = JsonSerializer.Deserialize<LicenseDetailsResponse>(result.LicenseText, ReadOptions);
            return details is null
                       ? LicenseResult<LicenseDetailsResponse>.Failure(
                           LicenseErrorResponse.ClientError("The license server sent no license details."))
                       : LicenseResult<LicenseDetailsResponse>.Success(details);
        }
        catch (JsonException)
        {
            return LicenseResult<LicenseDetailsResponse>.Failure(
                LicenseErrorResponse.ClientError("The license server sent unreadable license details."));
        }
    }

    /// <summary>
    /// Sends a log entry to the server, attributed to the product key and this computer; true when
    /// the server took it.
    /// </summary>
    public async Task<bool> SendLogAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string>? details = null,
        CancellationToken ct = default)
    {
        var request = new LicenseLogRequest(ProductKey, _machineIdentifier.GetIdentifier(), _type, _version, category, message)
        {
            Details = details is null ? null : new Dictionary<string, string>(details)
        };
        var result = await PostAsync(LogRoute, request.ToJson(), ct);
        if (!result.IsSuccess)
        {
            _logger.LogDebug("License log {Category} was not taken ({Outcome}): {Error}",
                category, result.Outcome, result.Error?.ErrorMessage);
        }

        return result.IsSuccess;
    }

    public void Dispose()
    {
        _refreshScheduler.Dispose();
        _coordinator.LicenseArtifactDeleted -= OnLicenseArtifactDeleted;
        _coordinator.Dispose();
    }

    /// <summary>
    /// The licence file is removed while the server releases the seat, with a backup to put it back
    /// when the release fails or never answers.
    /// </summary>
    private async Task<bool> CheckInAtServerAsync(string productKey, CancellationToken ct)
    {
        var licenseText = _storage.ReadLicenseText() ?? string.Empty;
        _storage.WriteCheckInBackup(new LicenseCheckInBackup { LicenseText = licenseText, State = _state.Copy() });
        _storage.DeleteLicense();
        CheckLicense();

        // A crash before the answer leaves the backup, which the next start puts back.
        var result = await PostAsync(CheckInRoute, CreateRequestJson(productKey, licenseText), ct);
        if (!result.IsSuccess)
        {
            RestoreCheckInBackup();
            SetError(result.Error?.ErrorMessage ?? "The license could not be released.");
            return false;
        }

        _storage.DeleteCheckInBackup();
        SetState(State.CheckedIn, string.Empty);
        return true;
    }

    /// <summary>
    /// Puts back a licence whose check-in did not finish, also one that a crash interrupted.
    /// </summary>
    private void RestoreCheckInBackup()
    {
        var backup = _storage.ReadCheckInBackup();
        if (backup is null)
        {
            return;
        }

        if (!string.IsNullOrEmpty(backup.LicenseText))
        {
            _storage.WriteLicenseText(backup.LicenseText);
        }

        lock (_sync)
        {
            _state = backup.State ?? new LicenseState();
        }

        _storage.DeleteCheckInBackup();
    }

    /// <summary>
    /// Runs under the lease lock: the licence file follows the server's answer.
    /// </summary>
    private LicenseCheckoutResult CommitLicense(LicenseCheckoutResult result)
    {
        if (result.Outcome == LicenseCheckoutOutcome.Succeeded)
        {
            _storage.WriteLicenseText(result.LicenseText);
        }
        else if (result.Outcome == LicenseCheckoutOutcome.ServerDenied)
        {
            _storage.DeleteLicense();
        }

        return result;
    }

    private async Task<LicenseCheckoutResult> RequestLicenseAsync(string route, string productKey, CancellationToken ct)
    {
        var result = await PostAsync(route, CreateRequestJson(productKey, _storage.ReadLicenseText()), ct);
        if (!result.IsSuccess)
        {
            return result;
        }

        return TryVerify(result.LicenseText, out _, out _, out var error)
                   ? result
                   : LicenseCheckoutResult.InvalidLicenseResponse(LicenseErrorResponse.ClientError(error));
    }

    /// <summary>
    /// Success carries the answer's body; the other outcomes carry the server's error, or the
    /// client's when there was no answer.
    /// </summary>
    private async Task<LicenseCheckoutResult> PostAsync(string route, string jsonBody, CancellationToken ct)
    {
        EndPointResponse response;
        try
        {
            response = await _endPoint.PostAsync(route, jsonBody, TimeSpan.FromMilliseconds(_requestTimeoutMs), ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return LicenseCheckoutResult.Cancelled(LicenseErrorResponse.ClientError("The license request was cancelled."));
        }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException)
        {
            _logger.LogDebug(exception, "The license server could not be reached at {Route}", route);
            return LicenseCheckoutResult.TransientFailure(LicenseErrorResponse.ClientError(
                $"Could not reach the license server: {exception.Message}"));
        }

        if (response.IsSuccess)
        {
            return LicenseCheckoutResult.Succeeded(response.Body);
        }

        var error = ReadError(response);
        return response.StatusCode switch
        {
            400 => LicenseCheckoutResult.InvalidRequest(error),
            408 or 429 or >= 500 => LicenseCheckoutResult.TransientFailure(error),
            _ => LicenseCheckoutResult.ServerDenied(error)
        };
    }

    private static LicenseErrorResponse ReadError(EndPointResponse response)
    {
        try
        {
            var error = JsonSerializer.Deserialize<LicenseErrorResponse>(response.Body, ReadOptions);
            if (!string.IsNullOrWhiteSpace(error?.ErrorMessage))
            {
                return error;
            }
        }
        catch (JsonException)
        {
        }

        return LicenseErrorResponse.ClientError($"The license server refused the request ({response.StatusCode}).");
    }

    private string CreateRequestJson(string productKey, string? licenseText = null)
        => JsonSerializer.Serialize(new
        {
            LicenseType = _type,
            ProductKey = productKey,
            UniqueIdentifier = _machineIdentifier.GetIdentifier(),
            ClientVersion = _version,
            LicenseText = licenseText
        });

    private bool TryVerify(string licenseText, out JwtSecurityToken? token, out bool expired, out string error)
    {
        token = null;
        expired = false;
        var parameters = new TokenValidationParameters
        {
            IssuerSigningKeys = ServerSigningKeys,
            ValidateIssuer = false,
            ValidAudience = _type,
            ClockSkew = TimeSpan.Zero
        };
        try
        {
            new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(licenseText, parameters, out var validated);
            token = (JwtSecurityToken)validated;
        }
        catch (SecurityTokenExpiredException)
        {
            expired = true;
            error = "The license has expired.";
            return false;
        }
        catch (Exception exception) when (exception is SecurityTokenException or ArgumentException)
        {
            error = "The license could not be verified.";
            return false;
        }

        if (token.Claims.FirstOrDefault(c => c.Type == MachineClaim)?.Value != _machineIdentifier.GetIdentifier())
        {
            token = null;
            error = "The license was issued for another computer.";
            return false;
        }

        error = string.Empty;
        return true;
    }

    private void ApplyFailure(LicenseCheckoutResult result, State state)
    {
        var message = result.Error?.ErrorMessage;
        lock (_sync)
        {
            SetState(state, string.IsNullOrWhiteSpace(message) ? $"The license request failed ({result.Outcome})." : message);
            if (result.Outcome == LicenseCheckoutOutcome.ServerDenied
                && result.Error?.ErrorCode == LicenseErrorResponse.ProductKeyInvalidCode)
            {
                _state.ProductKeyInvalidationMessage = message;
            }
        }
    }

    private void SetState(State state, string errorMessage)
    {
        lock (_sync)
        {
            _state.Status = state;
            _state.ErrorMessage = errorMessage;
        }
    }

    private void SetError(string errorMessage)
    {
        lock (_sync)
        {
            _state.ErrorMessage = errorMessage;
        }
    }

    /// <summary>
    /// A licence file that went while the lease is still held is fetched again; when the server
    /// won't give it, the program is asked to reactivate.
    /// </summary>
    private void OnLicenseArtifactDeleted(object? sender, EventArgs e)
        => _ = RefreshAfterDeletionAsync();

    private async Task RefreshAfterDeletionAsync()
    {
        try
        {
            var productKey = ProductKey;
            await _coordinator.TryRefreshAfterLicenseArtifactDeletionAsync(productKey, async token =>
            {
                var result = await _coordinator.RefreshWithResultAsync(
                    productKey, t => RequestLicenseAsync(LeaseRoute, productKey, t), CommitLicense, token);
                if (result is not { IsSuccess: true })
                {
                    if (result is not null)
                    {
                        ApplyFailure(result, State.Error);
                    }

                    ReactivationRequired?.Invoke(this, EventArgs.Empty);
                }
            }, CancellationToken.None);
            CheckLicense();
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not restore the deleted license file");
        }
    }
}
