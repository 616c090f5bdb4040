/*
 * Wraps the license engine for the rest of the application. Read-only properties combine the
 * engine's checkout, support and validity flags, and permission reads return default unless the
 * license is active. The constructor subscribes to settings changes, the engine's expiry callback
 * and its reactivation event. A settings change pushes a new product key into the engine, one
 * change at a time under a semaphore, while expiry and reactivation open the license dialog on the
 * UI dispatcher. Dialog requests are merged twice: an interlocked flag drops repeated event-driven
 * requests, and a shared task lets concurrent callers await the same open dialog.
 */
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Threading;
using TEMImage.Features.License.Domain.Entities;
using TEMImage.Features.License.Domain.Interfaces;
using TEMImage.Features.License.Settings;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Contracts.License;
using TEMImage.Shared.Interfaces;
using TEMImage.Shared.Services.Interfaces;

namespace TEMImage.Features.License.Service
{
    public class LicenseService : ILicenseServiceContract
    {
        private readonly ISetting<LicenseSettings> _settings;
        private readonly ILogger<LicenseService> _logger;
        private readonly IDispatcher _dispatcher;
        private readonly ILicenseApi _license;
        private readonly IDialog<LicenseDialogInfo> _dialog;
        private readonly Shared.Services.Interfaces.IApplicationVersionProvider _versionProvider;
        /// <summary>
        /// Serializes product key synchronization so two settings changes cannot call
        /// ChangeProductKeyAsync at the same time; each waiter reads the current setting only once
        /// it gets in.
        /// </summary>
        private readonly SemaphoreSlim _productKeyChangeGate = new(1, 1);
        /// <summary>
        /// Guards _licenseDialogTask, which is non-null only while a dialog started by
        /// ShowLicenseDialogAsync is still pending.
        /// </summary>
        private readonly object _licenseDialogGate = new();
        /// <summary>
        /// 0 when no event-driven dialog request is running and 1 while one is; changed only
        /// through Interlocked so two events arriving together start a single request.
        /// </summary>
        private int _licenseDialogRequestInProgress;
        private Task? _licenseDialogTask;

        public LicenseService(ISetting<LicenseSettings> settings,
            ILoggerFactory loggerFactory,
            IDispatcher dispatcher,
            IDialog<LicenseDialogInfo> dialog,
            ILicenseApi license,
            Shared.Services.Interfaces.IApplicationVersionProvider versionProvider)
        {
            _settings = settings;
            _logger = loggerFactory.CreateLogger<LicenseService>();
            _dispatcher = dispatcher;
            _dialog = dialog;
            _license = license;
            _versionProvider = versionProvider;

            _settings.PropertyChanged += OnSettingsChanged;
            _license.SetLicenseExpiredCallback(RequestLicenseDialog);
            _license.ReactivationRequired += OnReactivationRequired;

            // Opportunistic refresh, bounded so a slow network doesn't hang startup.
            if (_license.IsCheckedOut)
            {
                // The refresh is started without awaiting, so the constructor returns at once; the
                // token is cancelled after ten seconds, and the refresh's result is not observed
                // here.
                var cts = new CancellationTokenSource();
                _ = _license.TryRefreshAsync(cts.Token);
                cts.CancelAfter(TimeSpan.FromSeconds(10));
            }
        }

        private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Replacing the whole settings object (Value) and editing ProductKey both trigger
            // synchronization; changes to any other property are ignored.
            if (e.PropertyName is nameof(ISetting<LicenseSettings>.Value)
                or nameof(LicenseSettings.ProductKey))
                _ = SynchronizeProductKeyAsync();
        }

        private void OnReactivationRequired(object? sender, EventArgs e)
        {
            RequestLicenseDialog();
        }

        private void RequestLicenseDialog()
        {
            // Exchange returns the previous value: the first caller sees 0, stores 1 and proceeds,
            // and any caller arriving while it is 1 returns without doing anything.
            if (Interlocked.Exchange(ref _licenseDialogRequestInProgress, 1) != 0)
                return;

            _ = ShowRequestedLicenseDialogAsync();
        }

        private async Task ShowRequestedLicenseDialogAsync()
        {
            try
            {
                await ShowLicenseDialogAsync();
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not show the license dialog after a license state change");
            }
            finally
            {
                // Reset in finally, so after a completed or failed dialog the next expiry or
                // reactivation can open it again.
                Interlocked.Exchange(ref _licenseDialogRequestInProgress, 0);
            }
        }

        private async Task SynchronizeProductKeyAsync()
        {
            await _productKeyChangeGate.WaitAsync();
            try
            {
                var current = _settings.Value.ProductKey;
                // Nothing to do when the engine already holds the stored key, for example when the
                // settings object is replaced but the key is unchanged.
                if (_license.ProductKey == current) return;

                // A blank stored key is ignored rather than treated as a key removal.
                if (string.IsNullOrWhiteSpace(current))
                {
                    _logger.LogDebug("Stored product key is blank; keeping the engine's key");
                    return;
                }

                _logger.LogInformation("Product key changed");
                // The engine call is limited to ten seconds; a timeout or any engine failure ends
                // in the catch below and is only logged.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await _license.ChangeProductKeyAsync(current, cts.Token);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Could not apply changed product key");
            }
            finally
            {
                _productKeyChangeGate.Release();
            }
        }

        /// <summary>
        /// Checkout, active support and a valid current license are all required, so a lapsed
        /// support period makes this false even while the engine is checked out.
        /// </summary>
        public bool IsCheckedOut => _license.IsCheckedOut && _license.IsSupportActive && _license.IsCurrentLicenseValid;
        public bool IsLicenseActive => IsCheckedOut && _license.ExpirationDate > DateTime.UtcNow;
        public bool IsSupportActive => _license.IsSupportActive;
        public string? CustomerName => GetCustomerName();
        public DateTime SupportExpiry => _license.SupportExpiryDate;
        public DateTime LicenseExpiry => _license.ExpirationDate;

        /// <summary>
        /// Returns default(T) both when the license is inactive and when the engine throws, so
        /// callers cannot tell a missing permission from a failed read.
        /// </summary>
        public T? GetPermission<T>(string permissionName)
        {
            if (!IsLicenseActive) return default;
            try
            {
                return _license.GetPermission<T>(permissionName);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to read license permission {PermissionName}", permissionName);
                return default;
            }
        }

        private string? GetCustomerName()
        {
            if (!IsLicenseActive)
                return null;

            try
            {
                var value = _license.GetPermission<string>("Customer");
                // Blank names become null, so callers need only a null check.
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Failed to read customer name from license");
                return null;
            }
        }

        public Task ShowLicenseDialogAsync()
        {
            TaskCompletionSource completion;
            lock (_licenseDialogGate)
            {
                // A caller arriving while a dialog is pending gets the same task, so only one
                // dialog opens and every caller completes when it closes.
                if (_licenseDialogTask is { IsCompleted: false })
                    return _licenseDialogTask;

                completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _licenseDialogTask = completion.Task;
            }

            // The core runs without being awaited here; callers see its outcome only through
            // completion.Task, which carries the dialog's result or exception.
            _ = ShowLicenseDialogCoreAsync(completion);
            return completion.Task;
        }

        private async Task ShowLicenseDialogCoreAsync(TaskCompletionSource completion)
        {
            _logger.LogDebug("Opening license dialog");

            try
            {
                await _dispatcher.PostAsync(async () =>
                {
                    var parentWindow = GetActiveWindow();
                    if (parentWindow == null)
                        throw new InvalidOperationException("No window available to show dialog on.");

                    await _dialog.ShowDialogAsync(parentWindow);
                });
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                completion.TrySetException(ex);
            }
            finally
            {
                lock (_licenseDialogGate)
                {
                    // Clears the slot only if it still holds this request's task, so a newer
                    // pending dialog started after completion is not forgotten.
                    if (ReferenceEquals(_licenseDialogTask, completion.Task))
                        _licenseDialogTask = null;
                }
            }
        }

        public async Task RefreshLicenseStateAsync(CancellationToken ct = default)
        {
            await _license.GetDetailsAsync(ct);
        }

        /// <summary>
        /// Prefers the active window and falls back to MainWindow; outside a classic desktop
        /// lifetime there is no parent, and null is returned.
        /// </summary>
        private static Avalonia.Controls.Window? GetActiveWindow()
        {
            if (Avalonia.Application.Current?.ApplicationLifetime is
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                return desktop.Windows.FirstOrDefault(w => w.IsActive) ?? desktop.MainWindow;
            }

            return null;
        }
    }
}
