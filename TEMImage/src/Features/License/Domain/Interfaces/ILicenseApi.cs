/*
 * Abstracts the license client. It checks a license out and in, refreshes it, and reads its
 * details, status, expiry and support dates, permissions and product key. It can also change the
 * key and send diagnostics. State is exposed as properties, and operations are mostly asynchronous
 * and cancellable. Callers hear of needed reactivation through ReactivationRequired and of expiry
 * through a callback given to SetLicenseExpiredCallback.
 */
using LicenseSystem.NetAPI;
using LicenseSystem.NetAPI.Responses;
using TEMImage.Shared.Types;
using System.Collections.Generic;

namespace TEMImage.Features.License.Domain.Interfaces;

public interface ILicenseApi
{
    event EventHandler? ReactivationRequired;

    bool IsCheckedOut { get; }

    bool IsSupportActive { get; }

    bool IsCurrentLicenseValid { get; }

    Task<bool> CheckInAsync(CancellationToken ct = default);

    Task<bool> OverrideWithoutReleasingAsync(CancellationToken ct = default);

    Task<LicenseExitCheckInResult> CheckInWhenLastInstanceAsync(CancellationToken ct = default);

    Task<bool> CheckOutAsync(CancellationToken ct = default);

    Task<LicenseCheckoutResult> CheckOutWithResultAsync(CancellationToken ct = default);

    Task<LicenseDetails> GetDetailsAsync(CancellationToken ct = default);

    Task TryRefreshAsync(CancellationToken ct = default);

    Task<bool> SendDiagnosticsAsync(
        string category,
        string message,
        IReadOnlyDictionary<string, string>? details = null,
        CancellationToken ct = default);

    /// <summary>
    /// Key changes come in a synchronous and an asynchronous form; both report the outcome as an
    /// Error.
    /// </summary>
    Error ChangeProductKey(string newKey);

    Task<Error> ChangeProductKeyAsync(string newKey, CancellationToken ct = default);

    T? GetPermission<T>(string permissionName);

    string? ProductKey { get; }

    DateTime ExpirationDate { get; }

    DateTime SupportExpiryDate { get; }

    string? ErrorMessage { get; }

    /// <summary>
    /// Message describing why the product key was invalidated. Null while the key is valid.
    /// </summary>
    string? ProductKeyInvalidationMessage { get; }

    LicenseSystem.NetAPI.License.State LicenseStatus { get; }

    void SetLicenseExpiredCallback(Action callback);
}
