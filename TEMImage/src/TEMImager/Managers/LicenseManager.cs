/*
 * Decides whether the application is licensed and which instrument data types may be imported,
 * using either an online license obtained with a product key or an offline license file checked by
 * OfflineLicenseValidator. At startup EnsureLicenseForStartupAsync tries the stored online key and
 * falls back to the license window. Checkout, check-in and results from that window reach
 * UpdateCurrentValidationResult, which holds the single CurrentValidationResult and raises
 * StatusChanged. One License object is cached for the active product key; after a valid checkout a
 * timer renews it at half its remaining time and swaps in a freshly checked-out License when
 * renewal succeeds. The product key is kept on disk, encrypted for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using LicenseSystem.NetAPI;
using LicenseSystem.NetAPI.Responses;
using TEMImager.Views;


namespace TEMImager.Managers
{
    /// <summary>
    /// Renewal can run inside Task.Run and reaches UpdateCurrentValidationResult, so StatusChanged
    /// may be raised on a thread-pool thread; handlers that touch WPF elements need to marshal to
    /// the dispatcher.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>
        /// Passed as the type of every License created here.
        /// </summary>
        private const string OnlineLicenseType = "TEMImage";
        /// <summary>
        /// Handed to the License constructor as its check interval; what the library does with it
        /// is internal to LicenseSystem.
        /// </summary>
        private const double OnlineLicenseCheckIntervalSeconds = 60.0;
        private const string OnlineProductKeyFileName = "online_product_key.dat";
        /// <summary>
        /// Used as the message of the value returned by a successful check-in and, when the active
        /// license was online, of CurrentValidationResult too, so callers can tell a successful
        /// check-in apart even though both results are invalid.
        /// </summary>
        public const string OnlineCheckinSuccessMessage = "Online license checked in successfully.";
        private const string RequestDetailsConnectionErrorMessage = "Request failed , Check internet connection";
        /// <summary>
        /// Compared ordinally, after trimming, with the server's error text; a match is shown as
        /// RequestDetailsConnectionErrorMessage instead.
        /// </summary>
        private const string UnexpectedRequestDetailsErrorMessage = "Unexpected error when requesting license details";
        /// <summary>
        /// Bounds each silent checkout; the token cancels the call after 10 seconds.
        /// </summary>
        private const int SilentRenewTimeoutSeconds = 10;
        /// <summary>
        /// At startup a renewal also starts at once if the floored remaining days are at or below
        /// this, e.g. 3.9 days floors to 3 and triggers one.
        /// </summary>
        private const int StartupCatchUpThresholdDays = 3;

        /// <summary>
        /// Cached License for _activeOnlineProductKey; it is disposed whenever a different key or a
        /// renewed License replaces it.
        /// </summary>
        private License? _onlineLicense;
        /// <summary>
        /// Null when no delayed renewal is pending; cancelling it stops the wait in
        /// RunAutoRenewAfterDelayAsync.
        /// </summary>
        private CancellationTokenSource? _onlineAutoRenewCancellation;
        private string _activeOnlineProductKey = string.Empty;
        /// <summary>
        /// Set only by the constructor (from disk) and by SaveStoredOnlineProductKey after a
        /// successful write.
        /// </summary>
        private string _storedOnlineProductKey = string.Empty;
        /// <summary>
        /// Count 1 with WaitAsync(0) means a second renewal started while one runs returns at once
        /// instead of queueing.
        /// </summary>
        private readonly SemaphoreSlim _silentRenewSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Set when the active online license is checked in; cleared whenever a valid result is
        /// applied and when the checkout expires.
        /// </summary>
        private bool _requiresShutdownForInvalidLicense;

        public event EventHandler? StatusChanged;

        /// <summary>
        /// A failed key load leaves the key empty, and the result starts invalid with mode None, so
        /// every permission check returns false until a license is applied.
        /// </summary>
        public LicenseManager()
        {
            _storedOnlineProductKey = LoadStoredOnlineProductKey();
            CurrentValidationResult = LicenseValidationResult.Invalid(
                LicenseMode.None,
                "No active license has been selected.");
        }

        public LicenseValidationResult CurrentValidationResult { get; private set; }

        public bool IsLicenseValid => CurrentValidationResult.IsValid;

        public bool RequiresShutdownForInvalidLicense => _requiresShutdownForInvalidLicense;

        /// <summary>
        /// DateTime.MinValue stands for no known expiry.
        /// </summary>
        public DateTime LicenseExpiryDate => CurrentValidationResult.ExpiryDate ?? DateTime.MinValue;

        public string LicenseErrorMessage => CurrentValidationResult.Message;

        public string GetStoredOnlineProductKey()
        {
            return _storedOnlineProductKey;
        }

        /// <summary>
        /// May create and cache a License for the stored key as a side effect; null means nothing
        /// is checked out or its expiry is unknown.
        /// </summary>
        public int? GetOnlineCheckoutRemainingDays()
        {
            return GetOnlineCheckoutRemainingDays(TryGetActiveOnlineLicense());
        }

        /// <summary>
        /// A HashSet keeps each type once; the sTEM claim grants both STEM and STEMProfiler, and an
        /// invalid license yields an empty array.
        /// </summary>
        public IReadOnlyCollection<ImportDataDialog.DataType> GetAllowedImportDataTypes()
        {
            var allowedTypes = new HashSet<ImportDataDialog.DataType>();
            if (!CurrentValidationResult.IsValid)
            {
                return allowedTypes.ToArray();
            }

            if (HasInstrumentPermission("sTEM"))
            {
                allowedTypes.Add(ImportDataDialog.DataType.STEM);
                allowedTypes.Add(ImportDataDialog.DataType.STEMProfiler);
            }

            if (HasInstrumentPermission("TEM2Go"))
            {
                allowedTypes.Add(ImportDataDialog.DataType.TEM2Go);
            }

            if (HasInstrumentPermission("tTEM"))
            {
                allowedTypes.Add(ImportDataDialog.DataType.TTEM);
            }

            return allowedTypes.ToArray();
        }

        /// <summary>
        /// Must stay in step with the claim-to-type mapping in GetAllowedImportDataTypes; unlisted
        /// types are refused.
        /// </summary>
        public bool IsImportDataTypeAllowed(ImportDataDialog.DataType dataType)
        {
            if (!CurrentValidationResult.IsValid)
            {
                return false;
            }

            return dataType switch
            {
                ImportDataDialog.DataType.STEM => HasInstrumentPermission("sTEM"),
                ImportDataDialog.DataType.STEMProfiler => HasInstrumentPermission("sTEM"),
                ImportDataDialog.DataType.TEM2Go => HasInstrumentPermission("TEM2Go"),
                ImportDataDialog.DataType.TTEM => HasInstrumentPermission("tTEM"),
                _ => false
            };
        }

        /// <summary>
        /// An empty string means at least one type may be imported; otherwise the text explains why
        /// none can.
        /// </summary>
        public string GetImportPermissionMessage()
        {
            if (!CurrentValidationResult.IsValid)
            {
                return string.IsNullOrWhiteSpace(CurrentValidationResult.Message)
                    ? "A valid license is required to import data."
                    : CurrentValidationResult.Message;
            }

            var allowedTypes = GetAllowedImportDataTypes();
            return allowedTypes.Count == 0
                ? "The current license does not permit importing any instrument type."
                : string.Empty;
        }

        /// <summary>
        /// Only a valid online result is applied here; otherwise the offline result is computed but
        /// not applied, and both are handed to the license window to show.
        /// </summary>
        public async Task<bool> EnsureLicenseForStartupAsync(Window owner)
        {
            var onlineResult = await TryAutomaticOnlineValidationAsync();
            if (onlineResult.IsValid)
            {
                // Must come before ArmOnlineAutoRenew, which only arms when
                // CurrentValidationResult is a valid online result.
                UpdateCurrentValidationResult(onlineResult, allowInvalid: true);
                ArmOnlineAutoRenew(runStartupCatchUp: true);
                return true;
            }

            var offlineResult = ValidateOfflineLicense();
            return ShowLicenseDialog(owner, startupGateMode: true, onlineResult, offlineResult);
        }

        public bool ShowLicenseDialog(
            Window owner,
            bool startupGateMode = false,
            LicenseValidationResult? initialOnlineResult = null,
            LicenseValidationResult? initialOfflineResult = null)
        {
            var licenseWindow = new LicenseWindow(this, startupGateMode, initialOnlineResult, initialOfflineResult)
            {
                Owner = owner
            };

            // Both must hold: a window closed with true while no valid license is applied still
            // gives false.
            return licenseWindow.ShowDialog() == true && CurrentValidationResult.IsValid;
        }

        /// <summary>
        /// Leaves CurrentValidationResult unchanged; callers apply the result themselves.
        /// </summary>
        public LicenseValidationResult ValidateOfflineLicense()
        {
            return OfflineLicenseValidator.Validate();
        }

        /// <summary>
        /// Copies the chosen file over the fixed offline license location and validates that copy;
        /// any I/O or access exception becomes an invalid offline result carrying the exception
        /// text.
        /// </summary>
        public LicenseValidationResult ImportOfflineLicense(string sourceFilePath)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath) || !File.Exists(sourceFilePath))
            {
                return LicenseValidationResult.Invalid(LicenseMode.Offline, "Selected offline license file could not be found.");
            }

            try
            {
                string targetFilePath = OfflineLicenseValidator.GetLicenseFilePath();
                string? targetDirectory = Path.GetDirectoryName(targetFilePath);
                // GetDirectoryName gives null or empty for a root or bare path, in which case no
                // directory is created.
                if (!string.IsNullOrWhiteSpace(targetDirectory))
                {
                    Directory.CreateDirectory(targetDirectory);
                }

                File.Copy(sourceFilePath, targetFilePath, overwrite: true);
                return ValidateOfflineLicense();
            }
            catch (Exception ex)
            {
                return LicenseValidationResult.Invalid(LicenseMode.Offline, $"Failed to import offline license file: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the cached License's local state; a stored key different from the active one
        /// replaces the cache, which cancels any pending renewal.
        /// </summary>
        public LicenseValidationResult GetStoredOnlineStatus()
        {
            if (string.IsNullOrWhiteSpace(_storedOnlineProductKey))
            {
                return LicenseValidationResult.Invalid(LicenseMode.Online, "No online product key is configured.");
            }

            var license = GetOrCreateOnlineLicense(_storedOnlineProductKey);
            return CreateOnlineStatusResult(license);
        }

        /// <summary>
        /// Adds the server's expiration date when the local result lacks one; see
        /// TryAttachOnlineLicenseDetailsAsync.
        /// </summary>
        public async Task<LicenseValidationResult> RefreshStoredOnlineStatusAsync()
        {
            var result = GetStoredOnlineStatus();
            return await TryAttachOnlineLicenseDetailsAsync(result, _storedOnlineProductKey);
        }

        /// <summary>
        /// On failure CurrentValidationResult is untouched, although a new key has already replaced
        /// the cached License and cancelled its renewal.
        /// </summary>
        public async Task<LicenseValidationResult> CheckoutOnlineAsync(string productKey)
        {
            string normalizedProductKey = productKey?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalizedProductKey))
            {
                return LicenseValidationResult.Invalid(LicenseMode.Online, "Enter an online product key before checking out a license.");
            }

            var license = GetOrCreateOnlineLicense(normalizedProductKey);
            var result = await license.CheckoutAsync(default)
                ? CreateOnlineValidResult(license)
                : CreateOnlineFailureResult(license, "Online license checkout failed.");

            result = await TryAttachOnlineLicenseDetailsAsync(result, normalizedProductKey);
            if (result.IsValid)
            {
                // Saving comes first and is not guarded, so an exception from the write or
                // encryption escapes and the result is never applied.
                SaveStoredOnlineProductKey(normalizedProductKey);
                _requiresShutdownForInvalidLicense = false;
                UpdateCurrentValidationResult(result, allowInvalid: true);
                // No startup catch-up here: the checkout just succeeded.
                ArmOnlineAutoRenew(runStartupCatchUp: false);
            }

            return result;
        }

        /// <summary>
        /// Success is signalled by the returned message, not IsValid, which is false on every path.
        /// </summary>
        public async Task<LicenseValidationResult> CheckinOnlineAsync()
        {
            if (string.IsNullOrWhiteSpace(_storedOnlineProductKey))
            {
                return LicenseValidationResult.Invalid(LicenseMode.Online, "No stored online product key is available to check in.");
            }

            var license = GetOrCreateOnlineLicense(_storedOnlineProductKey);
            if (await license.CheckinAsync(default))
            {
                if (CurrentValidationResult.Mode == LicenseMode.Online)
                {
                    // Set before the update, which only clears the flag for valid results, so it
                    // stays true; the invalid result also cancels auto-renew.
                    _requiresShutdownForInvalidLicense = true;
                    UpdateCurrentValidationResult(
                        LicenseValidationResult.Invalid(LicenseMode.None, OnlineCheckinSuccessMessage),
                        allowInvalid: true);
                }
                else
                {
                    RaiseStatusChanged();
                }

                return LicenseValidationResult.Invalid(LicenseMode.Online, OnlineCheckinSuccessMessage);
            }

            return CreateOnlineFailureResult(license, "Failed to check in the online license.");
        }

        /// <summary>
        /// Returns display text rather than a result; a key differing from the active one replaces
        /// the cached License, and any exception maps to the connection message.
        /// </summary>
        public async Task<string> RequestOnlineDetailsAsync(string? productKey)
        {
            string normalizedProductKey = ResolveProductKey(productKey);
            if (string.IsNullOrWhiteSpace(normalizedProductKey))
            {
                return "Enter an online product key to request license details.";
            }

            var license = GetOrCreateOnlineLicense(normalizedProductKey);
            try
            {
                var response = await license.GetLicenseDetailsAsync(default);
                if (response.IsSuccess)
                {
                    return FormatOnlineLicenseDetails(response.GetResult(), license);
                }

                return NormalizeRequestDetailsError(response.GetError().ToInfo());
            }
            catch (Exception)
            {
                return RequestDetailsConnectionErrorMessage;
            }
        }

        /// <summary>
        /// Null, blank, or the generic server text all map to the connection message; e.g. "
        /// Unexpected error when requesting license details " trims to an exact match.
        /// </summary>
        private static string NormalizeRequestDetailsError(string? message)
        {
            string normalized = message?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(normalized)
                || string.Equals(normalized, UnexpectedRequestDetailsErrorMessage, StringComparison.Ordinal))
            {
                return RequestDetailsConnectionErrorMessage;
            }

            return normalized;
        }

        /// <summary>
        /// Dates equal to MinValue are left out and dates print as day-month-year; registrations,
        /// maximum activations and license type always appear.
        /// </summary>
        private static string FormatOnlineLicenseDetails(LicenseDetailsResponse details, License license)
        {
            var lines = new List<string>();

            if (details.ExpirationDate != DateTime.MinValue)
            {
                lines.Add($"Expiration Date: {details.ExpirationDate:dd-MM-yyyy}");
            }

            if (details.SupportExpirationDate.HasValue
                && details.SupportExpirationDate.Value != DateTime.MinValue)
            {
                lines.Add($"Support Expiration Date: {details.SupportExpirationDate.Value:dd-MM-yyyy}");
            }

            if (!string.IsNullOrWhiteSpace(details.LicenseIdentifier))
            {
                lines.Add($"License Identifier: {details.LicenseIdentifier}");
            }

            lines.Add($"Active: {details.NumberOfRegistrations}");
            lines.Add($"Maximum Activations: {details.MaxActivations}");
            lines.Add($"License Type: {details.LicenseType}");

            if (details.ActiveUsers.Count > 0)
            {
                lines.Add($"Active Users: {string.Join(", ", details.ActiveUsers)}");
            }

            // Comes from the local License's checkout, not from the server details.
            int? remainingDays = GetOnlineCheckoutRemainingDays(license);
            if (remainingDays.HasValue)
            {
                lines.Add($"Offline checkout remaining: {remainingDays.Value} day(s)");
            }

            string allowedInstrumentTypes = GetAllowedInstrumentTypes(details, license);
            lines.Add($"Instrument Types Allowed: {allowedInstrumentTypes}");

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Checks details.Permissions for the texts below, whose spacing and case must match what
        /// the server sends; claims from the License are read only if none of the three match.
        /// </summary>
        private static string GetAllowedInstrumentTypes(LicenseDetailsResponse details, License license)
        {
            var allowed = new List<string>();
            if (details.Permissions.Contains("sTEM = true"))
            {
                allowed.Add("sTEM");
            }
            if (details.Permissions.Contains("tTEM = true"))
            {
                allowed.Add("tTEM");
            }
            if (details.Permissions.Contains("TEM2Go = true"))
            {
                allowed.Add("TEM2Go");
            }

            // Fallback for environments where permissions are not included in details JSON.
            if (allowed.Count == 0)
            {
                TryAddInstrumentPermission(license, "sTEM", "sTEM", allowed);
                TryAddInstrumentPermission(license, "tTEM", "tTEM", allowed);
                TryAddInstrumentPermission(license, "TEM2Go", "TEM2Go", allowed);
            }

            return allowed.Count > 0
                ? string.Join(", ", allowed)
                : "Unavailable until license checkout";
        }

        /// <summary>
        /// Any exception from GetPermission counts as the permission not being granted.
        /// </summary>
        private static void TryAddInstrumentPermission(License license, string claimName, string label, ICollection<string> allowed)
        {
            try
            {
                if (license.GetPermission<bool>(claimName))
                {
                    allowed.Add(label);
                }
            }
            catch
            {
                // Ignore missing/untrusted permission claims and keep fallback behavior.
            }
        }

        /// <summary>
        /// Public entry for callers, such as the license window, to apply a result; invalid results
        /// are applied too.
        /// </summary>
        public void SetCurrentValidationResult(LicenseValidationResult result)
        {
            if (result.IsValid)
            {
                _requiresShutdownForInvalidLicense = false;
            }

            UpdateCurrentValidationResult(result, allowInvalid: true);
        }

        /// <summary>
        /// Does not call CheckoutAsync: without a checked-out License for the stored key it returns
        /// an invalid result telling the user to check out from the license window.
        /// </summary>
        private async Task<LicenseValidationResult> TryAutomaticOnlineValidationAsync()
        {
            if (string.IsNullOrWhiteSpace(_storedOnlineProductKey))
            {
                return LicenseValidationResult.Invalid(LicenseMode.Online, "No online product key is configured.");
            }

            var license = GetOrCreateOnlineLicense(_storedOnlineProductKey);
            if (license.IsCheckedOut)
            {
                return await TryAttachOnlineLicenseDetailsAsync(
                    CreateOnlineValidResult(license),
                    _storedOnlineProductKey);
            }

            var status = CreateOnlineStatusResult(license);
            if (status.IsValid)
            {
                return await TryAttachOnlineLicenseDetailsAsync(status, _storedOnlineProductKey);
            }

            return LicenseValidationResult.Invalid(
                LicenseMode.Online,
                "Online product key is available. Open the license window and click Checkout License to continue.");
        }

        /// <summary>
        /// Key comparison is ordinal, so keys differing only in case create a new License; the
        /// pending renewal is cancelled and the previous License disposed before replacement.
        /// </summary>
        private License GetOrCreateOnlineLicense(string productKey)
        {
            if (_onlineLicense != null
                && string.Equals(_activeOnlineProductKey, productKey, StringComparison.Ordinal))
            {
                return _onlineLicense;
            }

            CancelOnlineAutoRenew();
            _onlineLicense?.Dispose();
            _onlineLicense = CreateOnlineLicense(productKey, setExpiredCallback: true);
            _activeOnlineProductKey = productKey;
            return _onlineLicense;
        }

        /// <summary>
        /// Returns the cached License whatever its key; only with nothing cached is one created
        /// from the stored key.
        /// </summary>
        private License? TryGetActiveOnlineLicense()
        {
            if (_onlineLicense != null)
            {
                return _onlineLicense;
            }

            if (string.IsNullOrWhiteSpace(_storedOnlineProductKey))
            {
                return null;
            }

            return GetOrCreateOnlineLicense(_storedOnlineProductKey);
        }

        /// <summary>
        /// Whole days rounded down: 2 days 23 hours gives 2, an expiry already passed gives 0, and
        /// an unknown expiry or no checkout gives null.
        /// </summary>
        private static int? GetOnlineCheckoutRemainingDays(License? license)
        {
            if (license == null || !license.IsCheckedOut)
            {
                return null;
            }

            DateTime expiryTime = license.ExpiryTime();
            if (expiryTime == DateTime.MinValue)
            {
                return null;
            }

            TimeSpan remaining = expiryTime - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                return 0;
            }

            return Math.Max(0, (int)Math.Floor(remaining.TotalDays));
        }

        /// <summary>
        /// The expired check runs first so an expired checkout reports that message with its expiry
        /// date rather than the library's error text.
        /// </summary>
        private static LicenseValidationResult CreateOnlineStatusResult(License license)
        {
            var expiry = license.ExpiryTime();
            if (license.IsCheckedOut && expiry != DateTime.MinValue && expiry <= DateTime.UtcNow)
            {
                return LicenseValidationResult.Invalid(
                    LicenseMode.Online,
                    "Online license checkout has expired.",
                    expiry);
            }

            if (!license.IsCheckedOut)
            {
                return CreateOnlineFailureResult(license, "Online license is not currently checked out.");
            }

            return CreateOnlineValidResult(license);
        }

        /// <summary>
        /// MinValue becomes a null expiry date in the result.
        /// </summary>
        private static LicenseValidationResult CreateOnlineValidResult(License license)
        {
            var expiry = license.ExpiryTime();
            return LicenseValidationResult.Valid(
                LicenseMode.Online,
                "Online license is valid.",
                expiry == DateTime.MinValue ? null : expiry);
        }

        /// <summary>
        /// The library's own error message wins; the fallback is used only when it is blank.
        /// </summary>
        private static LicenseValidationResult CreateOnlineFailureResult(License license, string fallbackMessage)
        {
            string message = license.LicenseErrorMessage();
            if (string.IsNullOrWhiteSpace(message))
            {
                message = fallbackMessage;
            }

            var expiry = license.ExpiryTime();
            return LicenseValidationResult.Invalid(
                LicenseMode.Online,
                message,
                expiry == DateTime.MinValue ? null : expiry);
        }

        /// <summary>
        /// Returns the result unchanged for a blank key, a failed or throwing request, a server
        /// date of MinValue, or a valid online result that already has an expiry; otherwise the
        /// server date goes to With with overrideExpiryDate set, including for invalid results.
        /// </summary>
        private async Task<LicenseValidationResult> TryAttachOnlineLicenseDetailsAsync(LicenseValidationResult result, string productKey)
        {
            if (string.IsNullOrWhiteSpace(productKey))
            {
                return result;
            }

            try
            {
                // A key different from the active one replaces the cached License here.
                var license = GetOrCreateOnlineLicense(productKey);
                var response = await license.GetLicenseDetailsAsync(default);
                if (!response.IsSuccess)
                {
                    return result;
                }

                var details = response.GetResult();
                if (details.ExpirationDate == DateTime.MinValue)
                {
                    return result;
                }

                if (result.Mode == LicenseMode.Online && result.IsValid && result.ExpiryDate.HasValue)
                {
                    return result;
                }

                return result.With(expiryDate: details.ExpirationDate, overrideExpiryDate: true);
            }
            catch
            {
                return result;
            }
        }

        /// <summary>
        /// Only an explicit key is trimmed; the stored key was trimmed when it was loaded or saved.
        /// </summary>
        private string ResolveProductKey(string? productKey)
        {
            if (!string.IsNullOrWhiteSpace(productKey))
            {
                return productKey.Trim();
            }

            return _storedOnlineProductKey;
        }

        /// <summary>
        /// Decryption uses the current Windows user's DPAPI scope, so a missing file, a file from
        /// another user or any read failure gives an empty key and the app acts as if none is
        /// configured.
        /// </summary>
        private string LoadStoredOnlineProductKey()
        {
            try
            {
                string filePath = GetOnlineProductKeyPath();
                if (!File.Exists(filePath))
                {
                    return string.Empty;
                }

                byte[] encrypted = File.ReadAllBytes(filePath);
                byte[] decrypted = ProtectedData.Unprotect(encrypted, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(decrypted).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Not guarded: exceptions propagate, and the in-memory key changes only after the file is
        /// written.
        /// </summary>
        private void SaveStoredOnlineProductKey(string productKey)
        {
            string normalized = productKey.Trim();
            string filePath = GetOnlineProductKeyPath();
            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            byte[] plainText = Encoding.UTF8.GetBytes(normalized);
            byte[] protectedData = ProtectedData.Protect(plainText, optionalEntropy: null, scope: DataProtectionScope.CurrentUser);
            File.WriteAllBytes(filePath, protectedData);
            _storedOnlineProductKey = normalized;
        }

        /// <summary>
        /// Asks the source matching the current mode; any exception, a blank claim name or an
        /// invalid result gives false.
        /// </summary>
        private bool HasInstrumentPermission(string claimName)
        {
            if (!CurrentValidationResult.IsValid || string.IsNullOrWhiteSpace(claimName))
            {
                return false;
            }

            try
            {
                return CurrentValidationResult.Mode switch
                {
                    LicenseMode.Online => _onlineLicense?.GetPermission<bool>(claimName) ?? false,
                    LicenseMode.Offline => OfflineLicenseValidator.TryGetBoolClaim(claimName, out bool value) && value,
                    _ => false
                };
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Fixed file under the per-user local application data folder.
        /// </summary>
        private static string GetOnlineProductKeyPath()
        {
            string appDataRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string productDirectory = Path.Combine(appDataRoot, "TEMImage_Beta");
            return Path.Combine(productDirectory, OnlineProductKeyFileName);
        }

        /// <summary>
        /// Every caller here passes allowInvalid true. An invalid or non-online result cancels the
        /// pending renewal so none runs for a license not in use.
        /// </summary>
        private void UpdateCurrentValidationResult(LicenseValidationResult result, bool allowInvalid)
        {
            if (!allowInvalid && !result.IsValid)
            {
                return;
            }

            if (result.IsValid)
            {
                _requiresShutdownForInvalidLicense = false;
            }

            if (result.Mode != LicenseMode.Online || !result.IsValid)
            {
                CancelOnlineAutoRenew();
            }

            CurrentValidationResult = result;
            RaiseStatusChanged();
        }

        /// <summary>
        /// Arms only when the applied result is valid online and the cached License is checked out.
        /// The delay is half the remaining time with a one-second floor: 10 days left renews after
        /// 5 days, 1.5 seconds left waits 1 second.
        /// </summary>
        private void ArmOnlineAutoRenew(bool runStartupCatchUp)
        {
            if (CurrentValidationResult.Mode != LicenseMode.Online || !CurrentValidationResult.IsValid)
            {
                return;
            }

            var license = TryGetActiveOnlineLicense();
            if (license == null || !license.IsCheckedOut)
            {
                return;
            }

            // Cancelling first leaves at most one pending delayed renewal.
            CancelOnlineAutoRenew();

            TimeSpan remainingTime = GetOnlineCheckoutRemainingTime(license) ?? TimeSpan.Zero;
            // An unknown expiry falls back to zero here and is handled as expired.
            if (remainingTime <= TimeSpan.Zero)
            {
                HandleOnlineLicenseExpired();
                return;
            }

            TimeSpan delay = TimeSpan.FromSeconds(Math.Max(1.0, remainingTime.TotalSeconds / 2.0));
            _onlineAutoRenewCancellation = new CancellationTokenSource();
            // Fire-and-forget; cancellation and renewal failures are caught inside the called
            // methods.
            _ = RunAutoRenewAfterDelayAsync(delay, _onlineAutoRenewCancellation.Token);

            // This immediate renewal runs in addition to the delayed one; the semaphore stops the
            // two from overlapping.
            if (runStartupCatchUp)
            {
                int? remainingDays = GetOnlineCheckoutRemainingDays(license);
                if (remainingDays.HasValue && remainingDays.Value <= StartupCatchUpThresholdDays)
                {
                    _ = Task.Run(() => SilentRenewOnlineAsync());
                }
            }
        }

        /// <summary>
        /// Cancellation during the wait surfaces as OperationCanceledException and ends the task
        /// quietly; the token is checked once more before renewing.
        /// </summary>
        private async Task RunAutoRenewAfterDelayAsync(TimeSpan delay, CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(delay, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                await SilentRenewOnlineAsync();
            }
            catch (OperationCanceledException)
            {
            }
        }

        /// <summary>
        /// Renews through a second License for the same key so the active one stays usable if
        /// checkout fails or times out. In every case the finally block re-arms from the remaining
        /// time, so repeated failures shrink the wait: 4 days left renews after 2, then after 1,
        /// and so on down to one second.
        /// </summary>
        private async Task SilentRenewOnlineAsync()
        {
            if (!await _silentRenewSemaphore.WaitAsync(0))
            {
                return;
            }

            License? renewalLicense = null;
            try
            {
                var activeLicense = TryGetActiveOnlineLicense();
                if (activeLicense == null || !activeLicense.IsCheckedOut)
                {
                    return;
                }

                // Created without the expiry callback; ActivateRenewedLicense attaches it only
                // once this License becomes the active one.
                renewalLicense = CreateOnlineLicense(activeLicense.ProductKey, setExpiredCallback: false);
                using var timeoutCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(SilentRenewTimeoutSeconds));
                if (!await renewalLicense.CheckoutAsync(timeoutCancellation.Token))
                {
                    return;
                }

                ActivateRenewedLicense(renewalLicense, activeLicense.ProductKey);
                // Cleared so the finally block does not dispose the License that is now active.
                renewalLicense = null;
                HandleOnlineLicenseRenewed();
            }
            catch (Exception)
            {
                // Preserve the current license state when renewal fails.
            }
            finally
            {
                renewalLicense?.Dispose();
                // Released before re-arming so a later renewal can take the semaphore.
                _silentRenewSemaphore.Release();

                if (CurrentValidationResult.Mode == LicenseMode.Online && CurrentValidationResult.IsValid)
                {
                    ArmOnlineAutoRenew(runStartupCatchUp: false);
                }
            }
        }

        /// <summary>
        /// A valid offline result is kept and only a status notification is raised; any other state
        /// is replaced by a valid online result.
        /// </summary>
        private void HandleOnlineLicenseRenewed()
        {
            var license = TryGetActiveOnlineLicense();
            if (license == null || !license.IsCheckedOut)
            {
                return;
            }

            if (CurrentValidationResult.Mode == LicenseMode.Offline && CurrentValidationResult.IsValid)
            {
                // Preserve the offline/fallback mode and UI, but refresh status display state.
                RaiseStatusChanged();
                return;
            }

            var renewedResult = CreateOnlineValidResult(license);
            UpdateCurrentValidationResult(renewedResult, allowInvalid: true);
        }

        /// <summary>
        /// Runs from ArmOnlineAutoRenew when no time remains and as the License expiry callback. It
        /// clears the shutdown flag, unlike check-in, and keeps a valid offline result in place.
        /// </summary>
        private void HandleOnlineLicenseExpired()
        {
            CancelOnlineAutoRenew();
            _requiresShutdownForInvalidLicense = false;

            var license = TryGetActiveOnlineLicense();
            if (license == null)
            {
                return;
            }

            if (CurrentValidationResult.Mode == LicenseMode.Offline && CurrentValidationResult.IsValid)
            {
                RaiseStatusChanged();
                return;
            }

            var failureResult = CreateOnlineFailureResult(license, "Online license checkout has expired.");
            UpdateCurrentValidationResult(failureResult, allowInvalid: true);
        }

        private void RaiseStatusChanged()
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The expiry callback is attached only on request, which the silent renewal path uses to
        /// keep its trial License from reporting expiry.
        /// </summary>
        private License CreateOnlineLicense(string productKey, bool setExpiredCallback)
        {
            var license = new License(
                type: OnlineLicenseType,
                productKey: productKey,
                licenseCheckInterval: OnlineLicenseCheckIntervalSeconds);

            if (setExpiredCallback)
            {
                license.SetLicenseExpiredCallback(HandleOnlineLicenseExpired);
            }

            return license;
        }

        /// <summary>
        /// The previous License is disposed last, after the cache already points at the renewed one
        /// and the callback is attached.
        /// </summary>
        private void ActivateRenewedLicense(License renewedLicense, string productKey)
        {
            CancelOnlineAutoRenew();
            var previousLicense = _onlineLicense;

            renewedLicense.SetLicenseExpiredCallback(HandleOnlineLicenseExpired);
            _onlineLicense = renewedLicense;
            _activeOnlineProductKey = productKey;

            previousLicense?.Dispose();
        }

        /// <summary>
        /// Null when nothing is checked out or the expiry is unknown; the span is negative once the
        /// expiry has passed.
        /// </summary>
        private static TimeSpan? GetOnlineCheckoutRemainingTime(License? license)
        {
            if (license == null || !license.IsCheckedOut)
            {
                return null;
            }

            DateTime expiryTime = license.ExpiryTime();
            return expiryTime == DateTime.MinValue ? null : expiryTime - DateTime.UtcNow;
        }

        /// <summary>
        /// Exceptions from Cancel are ignored, and the source is always disposed and cleared so the
        /// next arm starts with a fresh one.
        /// </summary>
        private void CancelOnlineAutoRenew()
        {
            if (_onlineAutoRenewCancellation == null)
            {
                return;
            }

            try
            {
                _onlineAutoRenewCancellation.Cancel();
            }
            catch
            {
            }
            finally
            {
                _onlineAutoRenewCancellation.Dispose();
                _onlineAutoRenewCancellation = null;
            }
        }
    }
}
