/*
 * Mirrors the state of an ILicenseApi into bindable properties, button texts and command
 * availability for a license dialog, and runs checkout, checkin, override and refresh through
 * commands. Each operation raises IsCheckingOut or IsCheckingIn, calls the license API, then
 * rebuilds status, permitted instruments and details from the API's state. A finally block ends
 * each operation with UpdateButtonStates so that command availability matches the API again.
 * Details load asynchronously, and applying them recomputes the status text. Closing without an
 * active license raises RequestApplicationExit instead of RequestClose.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LicenseSystem.NetAPI;
using Microsoft.Extensions.Logging;
using TEMImage.Features.License.Domain;
using TEMImage.Features.License.Domain.Interfaces;
using TEMImage.Features.License.Settings;
using TEMImage.Lang;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.Services.Interfaces;
using TEMImage.Shared.Types;
using Error = TEMImage.Shared.Types.Error;

namespace TEMImage.Features.License.Presentation.ViewModels;

public partial class LicenseDialogViewModel : ObservableObject
{
    /// <summary>
    /// The key field is editable only while no license is held and no checkout or checkin is
    /// running; the NotifyPropertyChangedFor attributes on the three backing fields raise its
    /// change notification.
    /// </summary>
    public bool IsProductKeyEditable => !IsCheckedOut && !IsCheckingOut && !IsCheckingIn;
    /// <summary>
    /// Override also sets IsCheckingIn, so this is true during override too, which disables
    /// OverrideWithoutReleasingCommand while it runs.
    /// </summary>
    public bool IsLicenseOperationRunning => IsCheckingOut || IsCheckingIn;

    private readonly ISetting<LicenseSettings> _settings;
    private readonly ILicenseApi _license;
    private readonly IMessageDialog _messageService;
    private readonly IApplicationVersionProvider _versionProvider;
    private readonly ILogger<LicenseDialogViewModel> _logger;
    /// <summary>
    /// Set only in OnWindowClosing, so RequestApplicationExit is raised from there at most once per
    /// instance.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Holds the last value passed to ApplyDetails; it is null when nothing has loaded or the
    /// details were cleared.
    /// </summary>
    private LicenseDetails? _details;

    public event Action? RequestClose;
    public event Action? RequestApplicationExit;

    /// <summary>
    /// This is the edited key, which can differ from _license.ProductKey. That difference keeps
    /// CheckoutCommand enabled while a license is held, and it makes CheckoutAsync change the key
    /// first.
    /// </summary>
    [ObservableProperty]
    private string _productKey;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _showStatusDetails;

    /// <summary>
    /// Set only in UpdateButtonStates, from whether the API state is CheckedOut.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductKeyEditable))]
    private bool _isCheckedOut;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductKeyEditable), nameof(IsLicenseOperationRunning))]
    private bool _isCheckingOut;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProductKeyEditable), nameof(IsLicenseOperationRunning))]
    private bool _isCheckingIn;

    [ObservableProperty]
    private string _checkoutButtonText = string.Empty;

    [ObservableProperty]
    private string _checkinButtonText = string.Empty;

    [ObservableProperty]
    private string _licenseStatus;

    [ObservableProperty]
    private bool _isLicenseActive;

    [ObservableProperty]
    private bool _canChangeProductKey;

    [ObservableProperty]
    private string _permittedInstruments = string.Empty;

    [ObservableProperty]
    private bool _showPermittedInstruments;

    [ObservableProperty]
    private bool _hasDetails;

    [ObservableProperty]
    private bool _areDetailsExpanded;

    [ObservableProperty]
    private string _licenseType = string.Empty;

    [ObservableProperty]
    private string _licenseIdentifier = string.Empty;

    [ObservableProperty]
    private string _activations = string.Empty;

    [ObservableProperty]
    private string _offlineValidity = string.Empty;

    [ObservableProperty]
    private string _activeUsers = string.Empty;

    /// <summary>
    /// Set after a failed operation whose message is not one of the fixed missing-key messages in
    /// ShouldShowRemoteCheckinHelp.
    /// </summary>
    [ObservableProperty]
    private bool _showRemoteCheckinHelp;

    /// <summary>
    /// Set to true only after a failed checkin or a failed override; every operation clears it at
    /// its start.
    /// </summary>
    [ObservableProperty]
    private bool _showOverrideWithoutReleasing;

    public LicenseDialogViewModel(
        ISetting<LicenseSettings> settings,
        ILicenseApi license,
        IMessageDialog messageService,
        IApplicationVersionProvider versionProvider,
        ILogger<LicenseDialogViewModel> logger)
    {
        _settings = settings;
        _license = license;
        _messageService = messageService;
        _versionProvider = versionProvider;
        _logger = logger;
        // The backing fields are assigned directly so the generated OnProductKeyChanged does not
        // run. That hook calls UpdateButtonStates, which uses the commands, and the commands are
        // not created until below.
        _productKey = _license.ProductKey;
        _licenseStatus = string.Empty;
        _canChangeProductKey = true;
        // These two only set properties, so they can run before the commands exist.
        UpdateLicenseStatus();
        UpdateStatusMessage();

        CloseCommand = new RelayCommand(Close);
        // Example: with a license held for key A and the field edited to B, the predicate is true,
        // so a new key can be activated. It is false while a checkout is in progress.
        CheckoutCommand = new AsyncRelayCommand(async () =>
        {
            // Perform the actual checkout, only enabled when we're not already checked out, checking
            // against the same product key or currently performing a checkout operation
            await CheckoutAsync();
        }, () => (!IsCheckedOut || _license.ProductKey != ProductKey) && !_isCheckingOut);
        // A checkin needs a held license and a non-blank key field, and no checkin already
        // running.
        CheckinCommand = new AsyncRelayCommand(async () =>
        {
            //Ensure we don't check in if we are already checking in (e.g. user clicked the button multiple times quickly)
            await CheckinAsync();
        }, () => IsCheckedOut && !string.IsNullOrWhiteSpace(ProductKey) && !_isCheckingIn);
        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        // Override is blocked while a checkout, checkin or override is running, because all three
        // set one of the two flags.
        OverrideWithoutReleasingCommand = new AsyncRelayCommand(OverrideWithoutReleasingAsync, () => !IsLicenseOperationRunning);
        OpenSupportEmailCommand = new RelayCommand(OpenSupportEmail);

        if (!_license.IsCheckedOut)
        {
            // Set the buttons to indicate checkout status, before checking new list of instruments
            UpdatedButtonsForCheckout();
        }

        else
        {
            // Set the buttons to indicate checkin status
            UpdatedButtonsForCheckin();
        }


        // Sets IsCheckedOut and the final button texts from the API state, then has the three
        // guarded commands re-evaluate CanExecute.
        UpdateButtonStates();
        UpdatePermittedInstruments();

        // Do left over tasks in background
        RefreshDetailsAsync();
    }

    public IRelayCommand CloseCommand { get; }
    public IAsyncRelayCommand CheckoutCommand { get; }
    public IAsyncRelayCommand CheckinCommand { get; }
    public IAsyncRelayCommand RefreshCommand { get; }
    public IAsyncRelayCommand OverrideWithoutReleasingCommand { get; }
    public IRelayCommand OpenSupportEmailCommand { get; }

    /// <summary>
    /// A close with an active license does nothing here; the exit request is left to the host.
    /// </summary>
    public void OnWindowClosing()
    {
        // If the window is closed without an active license, exit the application
        if (!IsActiveLicense() && !_isClosing)
        {
            // The flag is set before the event fires, so a second closing notification raised
            // during exit does not request exit again.
            _isClosing = true;
            _logger.LogInformation("License dialog closed without an active license ({LicenseStatus}); exiting the application", _license.LicenseStatus);
            RequestApplicationExit?.Invoke();
        }
    }

    private void UpdateLicenseStatus()
    {
        // Active means checked out, not yet expired and with support active; see IsActiveLicense.
        IsLicenseActive = IsActiveLicense();
        LicenseStatus = IsLicenseActive ? Resources.License_StatusCheckedOut : Resources.License_StatusNotActive;
        // Every call resets this to true.
        CanChangeProductKey = true;
    }

    private void UpdateStatusMessage()
    {
        // A product key invalidation message takes priority over every license state.
        if (!string.IsNullOrWhiteSpace(_license.ProductKeyInvalidationMessage))
        {
            StatusMessage = _license.ProductKeyInvalidationMessage;
            ShowStatusDetails = true;
            return;
        }

        switch (_license.LicenseStatus)
        {
            case LicenseSystem.NetAPI.License.State.CheckedOut:
                // While checked out, an API error message wins over both the support-expiry text
                // and the validity dates.
                if (!string.IsNullOrWhiteSpace(_license.ErrorMessage))
                {
                    StatusMessage = _license.ErrorMessage;
                    ShowStatusDetails = true;
                    break;
                }

                if (!_license.IsSupportActive)
                {
                    // Example: if the maximum supported version is 3.4, the range reads "3.4.x"
                    // and is shown together with the normalized current version.
                    var currentVersion = _versionProvider.CurrentVersion;
                    var maxSupported = _versionProvider.GetMaxSupportedVersion(_license.SupportExpiryDate);
                    var supportedRange = $"{maxSupported.Major}.{maxSupported.Minor}.x";
                    StatusMessage = string.Format(Resources.License_SupportExpired, supportedRange, currentVersion.ToNormalizedString());
                    ShowStatusDetails = true;
                    break;
                }

                // With "g", both dates use the current culture's short date and time, and the two
                // texts go on separate lines.
                StatusMessage = string.Format(Resources.License_ValidUntilFormat, _license.ExpirationDate.ToString("g"));
                StatusMessage += Environment.NewLine;
                StatusMessage += string.Format(Resources.License_SupportUntilFormat, _license.SupportExpiryDate.ToString("g"));
                ShowStatusDetails = true;
                break;
            case LicenseSystem.NetAPI.License.State.CheckedIn:
                StatusMessage = Resources.License_CheckedIn;
                ShowStatusDetails = false;
                break;
            case LicenseSystem.NetAPI.License.State.Expired:
                StatusMessage = Resources.License_Expired;
                ShowStatusDetails = true;
                break;
            case LicenseSystem.NetAPI.License.State.Error:
                StatusMessage = _license.ErrorMessage;
                // The details area is shown only when the API supplies a message.
                ShowStatusDetails = !string.IsNullOrEmpty(StatusMessage);
                break;
            default:
                // Other states show the no-key text when the key field is blank, and the API error
                // otherwise.
                StatusMessage = string.IsNullOrWhiteSpace(ProductKey) ? Resources.License_NoProductKey : _license.ErrorMessage;
                ShowStatusDetails = !string.IsNullOrEmpty(StatusMessage);
                break;
        }
    }

    private void UpdateButtonStates()
    {
        // Checkout is enabled when license is expired or checked in
        IsCheckedOut = _license.LicenseStatus == LicenseSystem.NetAPI.License.State.CheckedOut;
        // The button texts come in pairs: when checked out, Checkout shows the checked-out text
        // and Checkin shows its action. Otherwise Checkout shows its action and Checkin shows the
        // not-checked-out text.
        CheckoutButtonText = IsCheckedOut ? Resources.License_CheckedOut : Resources.License_CheckoutButton;
        CheckinButtonText = IsCheckedOut ? Resources.License_CheckinButton : Resources.License_NotCheckedOut;
        // The CanExecute predicates read IsCheckedOut, ProductKey and the operation flags, and
        // these changes do not refresh the commands by themselves.
        CheckoutCommand.NotifyCanExecuteChanged();
        CheckinCommand.NotifyCanExecuteChanged();
        OverrideWithoutReleasingCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Updates the button text, indicating that checkout is in progress.
    /// </summary>
    private void UpdatedButtonsForCheckout()
    {
        CheckoutButtonText = Resources.License_CheckingOut;
        CheckinButtonText = Resources.License_NotCheckedOut;
        CheckoutCommand.NotifyCanExecuteChanged();
        CheckinCommand.NotifyCanExecuteChanged();
    }


    private void UpdatedButtonsForCheckin()
    {
        CheckoutButtonText = Resources.License_Checkout;
        CheckinButtonText = Resources.License_CheckingIn;
        CheckoutCommand.NotifyCanExecuteChanged();
        CheckinCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Without an active license, the dialog asks for an application exit instead of just closing.
    /// </summary>
    private void Close()
    {
        if (!IsActiveLicense())
        {
            RequestApplicationExit?.Invoke();
            return;
        }

        RequestClose?.Invoke();
    }

    /// <summary>
    /// The expiry check uses DateTime.UtcNow, and an expiration at or before now counts as inactive
    /// even when the state is CheckedOut.
    /// </summary>
    private bool IsActiveLicense()
    {
        if (_license.LicenseStatus != LicenseSystem.NetAPI.License.State.CheckedOut)
        {
            return false;
        }

        if (_license.ExpirationDate <= DateTime.UtcNow)
        {
            return false;
        }

        return _license.IsSupportActive;
    }

    private async Task CheckoutAsync()
    {
        // The flag is raised before the try, so the finally always lowers it, even on an early
        // return or an exception.
        IsCheckingOut = true;
        try
        {
            ShowRemoteCheckinHelp = false;
            ShowOverrideWithoutReleasing = false;

            // Change the product key when we define a new key from the product key field
            if (_license.ProductKey != ProductKey)
            {
                // Change the key with activation
                Error errors = await _license.ChangeProductKeyAsync(ProductKey);
                // If the key change fails, the user can choose to override. That releases the
                // license locally without the server and retries the change once. Cancelling, or a
                // failed retry, shows the error and returns, and the finally still restores the
                // buttons.
                if (errors.IsError)
                {
                    if(await _messageService.ShowConfirmAsync(
                        Resources.Dialog_ErrorTitle,
                        String.Format(Resources.License_FailedToChangeKeyFormat, errors.ErrorMessage) + Environment.NewLine + Environment.NewLine + Resources.License_OverridePrompt,
                        Resources.License_OverrideButton,
                        Resources.Button_Cancel))
                    {
                        await _license.OverrideWithoutReleasingAsync();
                        Error errorsAfterOverride = await _license.ChangeProductKeyAsync(ProductKey);
                        if (errorsAfterOverride.IsError)
                        {
                            await _messageService.ShowAsync(
                                Resources.Dialog_ErrorTitle,
                                String.Format(Resources.License_FailedToChangeKeyFormat, errorsAfterOverride.ErrorMessage),
                                Resources.Button_OK);
                            return;
                        }
                    }
                    else
                    {
                        await _messageService.ShowAsync(
                            Resources.Dialog_ErrorTitle,
                            String.Format(Resources.License_FailedToChangeKeyFormat, errors.ErrorMessage),
                            Resources.Button_OK);
                        return;
                    }
                }
                
                // Save the key on the setting
                _settings.Modify(setting =>
                {
                    setting.ProductKey = ProductKey;
                    return setting;
                });
            }

            // Set the buttons to indicate checkout status
            UpdatedButtonsForCheckout();

            var checkoutResult = await _license.CheckOutWithResultAsync();
            var success = checkoutResult.IsSuccess;
            // Status and instruments are rebuilt from the API whether or not checkout succeeded.
            // On failure the API error replaces StatusMessage.
            UpdateLicenseStatus();
            UpdatePermittedInstruments();
            if (!success)
            {
                StatusMessage = _license.ErrorMessage;
                ShowStatusDetails = true;
                ShowRemoteCheckinHelp = ShouldShowRemoteCheckinHelp(_license.ErrorMessage);
            }
            // This is started without being awaited. When the details arrive, ApplyDetails calls
            // UpdateStatusMessage, which rewrites StatusMessage from the API state.
            RefreshDetailsAsync();
        }
        finally
        {
            IsCheckingOut = false;
            // Runs on every path, so IsCheckedOut, the texts and the command availability follow
            // the API state after the attempt.
            UpdateButtonStates();
        }
    }

    private async Task CheckinAsync()
    {
        IsCheckingIn = true;
        try
        {
            ShowRemoteCheckinHelp = false;
            ShowOverrideWithoutReleasing = false;
            UpdatedButtonsForCheckin();

            // A false result means the server did not accept the release. The API's ErrorMessage
            // then holds the reason.
            var checkinAccepted = await _license.CheckInAsync();
            UpdateLicenseStatus();
            UpdatePermittedInstruments();
            if (!checkinAccepted)
            {
                StatusMessage = _license.ErrorMessage;
                ShowStatusDetails = true;
                ShowRemoteCheckinHelp = ShouldShowRemoteCheckinHelp(_license.ErrorMessage);
                // After a refused checkin, the user is offered a local override that does not
                // release the license on the server.
                ShowOverrideWithoutReleasing = true;
                return;
            }

            if (!string.IsNullOrWhiteSpace(_license.ProductKeyInvalidationMessage))
            {
                // The release succeeded, but the product key has been invalidated,
                // which should still be reported to the user.
                StatusMessage = _license.ProductKeyInvalidationMessage;
                // The invalidation message stays in place of the normal status text. The details
                // refresh below may still replace it through UpdateStatusMessage, which also gives
                // priority to the invalidation message.
                ShowStatusDetails = true;
                ShowRemoteCheckinHelp = ShouldShowRemoteCheckinHelp(_license.ProductKeyInvalidationMessage);
                ShowOverrideWithoutReleasing = false;
                RefreshDetailsAsync();
                return;
            }

            UpdateStatusMessage();
            RefreshDetailsAsync();
        }
        finally
        {
            IsCheckingIn = false;
            UpdateButtonStates();
        }
    }

    /// <summary>
    /// IsCheckingIn is reused for the override, so the key field stays locked and Checkin and
    /// Override stay disabled while it runs.
    /// </summary>
    private async Task OverrideWithoutReleasingAsync()
    {
        IsCheckingIn = true;
        try
        {
            ShowRemoteCheckinHelp = false;
            ShowOverrideWithoutReleasing = false;
            var overridden = await _license.OverrideWithoutReleasingAsync();

            if (!overridden)
            {
                StatusMessage = _license.ErrorMessage;
                ShowStatusDetails = true;
                ShowRemoteCheckinHelp = ShouldShowRemoteCheckinHelp(_license.ErrorMessage);
                ShowOverrideWithoutReleasing = true;
                return;
            }

            // Restore the local state to the fully unlicensed state
            // without contacting the server again.
            ApplyDetails(null);
            // These recompute the status from the API after the override, which is what clears the
            // dialog's license display.
            UpdateLicenseStatus();
            UpdateStatusMessage();
            UpdatePermittedInstruments();
        }
        finally
        {
            IsCheckingIn = false;
            UpdateButtonStates();
        }
    }

    /// <summary>
    /// Builds plain text with one line per non-blank field, and a blank line before the result
    /// text. Example: with only a key "K" and a status "Failed", the lines are the greeting,
    /// "Product Key: K", an empty line and "Activation/release result: Failed".
    /// </summary>
    public string BuildRemoteCheckinRequestText()
    {
        var lines = new List<string>
        {
            "Please help with a remote license release request."
        };

        if (!string.IsNullOrWhiteSpace(LicenseIdentifier))
        {
            lines.Add("License Identifier: " + LicenseIdentifier);
        }

        if (!string.IsNullOrWhiteSpace(ProductKey))
        {
            lines.Add("Product Key: " + ProductKey);
        }

        if (!string.IsNullOrWhiteSpace(ActiveUsers))
        {
            lines.Add("Active users: " + ActiveUsers);
        }

        if (!string.IsNullOrWhiteSpace(StatusMessage))
        {
            lines.Add(string.Empty);
            lines.Add("Activation/release result: " + StatusMessage.Trim());
        }

        return string.Join(Environment.NewLine, lines);
    }

    private void OpenSupportEmail()
    {
        try
        {
            // The subject is percent-encoded, for example spaces become %20, so it is valid in the
            // query of the URI.
            var subject = Uri.EscapeDataString("TEMimage remote license release request");
            // With UseShellExecute, the shell opens the URI with its registered handler instead of
            // starting it as a program.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = Resources.Menu_ContactSupportMailToUri + "?subject=" + subject,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            // A failure is only logged; the user sees no message.
            _logger.LogWarning(ex, "Could not open the support email client");
        }
    }

    /// <summary>
    /// Returns false for a null or blank message and for four fixed messages about a missing online
    /// product key; any other message returns true. The comparison is exact and case-sensitive,
    /// after trimming.
    /// </summary>
    private static bool ShouldShowRemoteCheckinHelp(string? errorMessage)
    {
        var message = errorMessage?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        return !message.Equals("Enter an online product key before activating a license.", StringComparison.Ordinal)
            && !message.Equals("Enter an online product key before checking out a license.", StringComparison.Ordinal)
            && !message.Equals("No stored online product key is available to release.", StringComparison.Ordinal)
            && !message.Equals("No online product key is configured.", StringComparison.Ordinal);
    }

    /// <summary>
    /// Raised by the generated ProductKey setter after each change in the key field.
    /// </summary>
    partial void OnProductKeyChanged(string value)
    {
        // Editing the product key does not validate it right away; the status display is
        // refreshed and the new key only takes over once Checkout (activation) is successful.
        UpdateLicenseStatus();
        UpdateStatusMessage();
        // This is needed because CheckoutCommand's predicate compares the edited key with the
        // stored one.
        UpdateButtonStates();
        UpdatePermittedInstruments();
    }

    /// <summary>
    /// A public entry point that refreshes every derived value when the license validity changes.
    /// It is the same work as a key edit plus a details reload.
    /// </summary>
    public void OnLicenseValidityChanged()
    {
        UpdateLicenseStatus();
        UpdateStatusMessage();
        UpdateButtonStates();
        UpdatePermittedInstruments();
        // Once the license is active, the remote-checkin help is hidden unless the override option
        // is still being offered.
        if (IsLicenseActive && !ShowOverrideWithoutReleasing)
        {
            ShowRemoteCheckinHelp = false;
        }
        RefreshDetailsAsync();
    }

    private void UpdatePermittedInstruments()
    {
        // The instrument list is shown only while the license is checked out; otherwise it is
        // cleared and hidden.
        if (_license.LicenseStatus != LicenseSystem.NetAPI.License.State.CheckedOut)
        {
            ShowPermittedInstruments = false;
            PermittedInstruments = string.Empty;
            return;
        }

        // Example: if two licensable permissions read true, the text is "A, B". If none do, a
        // fixed text is shown, but the list is still visible.
        var permitted = InstrumentTypeExtensions.LicensablePermissions
            .Where(HasInstrumentPermission)
            .ToList();

        PermittedInstruments = permitted.Count == 0
            ? Resources.License_NoPermittedInstruments
            : string.Join(", ", permitted);
        ShowPermittedInstruments = true;
    }

    /// <summary>
    /// Since the permission might not be set on the license at this point we catch exceptions from GetPermission<bool>.
    /// If no permission is set, we assume the instrument is not permitted.
    /// </summary>
    private bool HasInstrumentPermission(string permission)
    {
        try
        {
            // Any exception, including a missing permission, counts as not permitted.
            return _license.GetPermission<bool>(permission);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unlike the other callers, this one awaits the details, so AreDetailsExpanded opens the
    /// section exactly when details were found.
    /// </summary>
    private async Task RefreshAsync()
    {
        UpdateLicenseStatus();
        UpdateButtonStates();
        UpdatePermittedInstruments();
        await RefreshDetailsAsync();
        AreDetailsExpanded = HasDetails;
    }

    private async Task RefreshDetailsAsync()
    {
        // A blank stored key clears the details without calling GetDetailsAsync.
        if (string.IsNullOrWhiteSpace(_license.ProductKey))
        {
            ApplyDetails(null);
            return;
        }

        var details = await _license.GetDetailsAsync();
        ApplyDetails(details);
    }

    private void ApplyDetails(LicenseDetails? details)
    {
        _details = details;
        if (details is null)
        {
            HasDetails = false;
            LicenseType = string.Empty;
            LicenseIdentifier = string.Empty;
            Activations = string.Empty;
            OfflineValidity = string.Empty;
            ActiveUsers = string.Empty;
        }
        else
        {
            LicenseType = details.LicenseType;
            LicenseIdentifier = details.LicenseIdentifier;
            Activations = string.Format(Resources.License_ActivationsFormat, details.NumberOfRegistrations, details.MaxActivations);
            // A negative day count leaves the text empty, while zero is still formatted.
            OfflineValidity = details.OfflineValidityInDays >= 0
                ? string.Format(Resources.License_OfflineValidityFormat, details.OfflineValidityInDays)
                : string.Empty;
            // The active users are shown as one comma-separated string, for example "a, b".
            ActiveUsers = string.Join(", ", details.ActiveUsers);
            HasDetails = true;
        }

        // Applying details always recomputes the status and rewrites StatusMessage, so a message
        // set before a background refresh finishes can be replaced.
        UpdateLicenseStatus();
        UpdateStatusMessage();
    }
}
