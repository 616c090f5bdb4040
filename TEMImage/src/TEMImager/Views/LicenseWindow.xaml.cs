/*
 * Drives the license dialog, which lets the user check an online product key out or in, request
 * its details from the license manager, and import or revalidate an offline license file. The
 * window keeps its own online and offline results, but whether the license counts as active comes
 * from the manager's current result. RefreshUi reads that result after every change and redraws
 * all text, colours and button states. Online calls go through RunBusyActionAsync so only one runs
 * at a time, and manager status events re-read results on the UI thread. In startup-gate mode
 * closing reports success, and whenever the manager's result is invalid or demands shutdown,
 * closing exits the application.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using TEMImager.Managers;

namespace TEMImager.Views;

public partial class LicenseWindow : Window
{
    private const string RemoteCheckinSupportEmail = "support@licensing.example";
    private const string CopySupportRequestButtonText = "Copy License Info";
    private const string CopySupportRequestCopiedButtonText = "Copied";
    private readonly LicenseManager _licenseManager;
    private readonly bool _startupGateMode;
    private LicenseValidationResult _onlineResult;
    private LicenseValidationResult _offlineResult;
    /// <summary>
    /// Counter that each copy click increments; a delayed restore of the button text only runs if
    /// no newer click has happened since.
    /// </summary>
    private int _copySupportRequestFeedbackVersion;
    private bool _isBusy;
    /// <summary>
    /// Set after checkout or check-in from ShouldShowRemoteCheckinHelp; controls the panel that
    /// asks support for a remote check-in.
    /// </summary>
    private bool _showRemoteCheckinHelp;
    private string _busyMessage = string.Empty;

    public LicenseWindow(
        LicenseManager licenseManager,
        bool startupGateMode,
        LicenseValidationResult? initialOnlineResult,
        LicenseValidationResult? initialOfflineResult)
    {
        _licenseManager = licenseManager;
        _startupGateMode = startupGateMode;
        // A null initial result is filled from the manager: the stored online status and a fresh
        // offline validation.
        _onlineResult = initialOnlineResult ?? _licenseManager.GetStoredOnlineStatus();
        _offlineResult = initialOfflineResult ?? _licenseManager.ValidateOfflineLicense();

        InitializeComponent();

        // Unsubscribed in LicenseWindow_Closing, so the manager stops calling into this window
        // once it closes.
        _licenseManager.StatusChanged += LicenseManager_StatusChanged;
        Title = startupGateMode ? "License Required" : "License Manager";
        OnlineProductKeyTextBox.Text = _licenseManager.GetStoredOnlineProductKey();
        Loaded += LicenseWindow_Loaded;
        Closing += LicenseWindow_Closing;
        // Draws the state once before the window is shown; Loaded may replace the online result
        // later.
        RefreshUi();
    }

    private void UseOfflineCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateOfflineVisibility();
    }

    private async void LicenseWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // With no stored key there is nothing to refresh, so the window keeps the results it was
        // given.
        if (string.IsNullOrWhiteSpace(_licenseManager.GetStoredOnlineProductKey()))
        {
            return;
        }

        // Uses the overload with no message: controls are disabled during the refresh, but the
        // busy panel stays hidden.
        await RunBusyActionAsync(async () =>
        {
            _showRemoteCheckinHelp = false;
            _onlineResult = await _licenseManager.RefreshStoredOnlineStatusAsync();
            await RefreshOnlineDetailsAsync();
            RefreshUi();
        });
    }

    private async void CheckoutButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyActionAsync("Checking out license, please wait...", async () =>
        {
            _onlineResult = await _licenseManager.CheckoutOnlineAsync(OnlineProductKeyTextBox.Text);
            // The checkout result decides whether to offer the remote check-in request;
            // ShouldShowRemoteCheckinHelp lists which failures count.
            _showRemoteCheckinHelp = ShouldShowRemoteCheckinHelp(_onlineResult);
            // Passes the key typed in the box; callers that pass nothing leave it to the manager
            // to choose which key to query.
            await RefreshOnlineDetailsAsync(OnlineProductKeyTextBox.Text);
            RefreshUi();
        });
    }

    private async void CheckinButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyActionAsync("Checking in license, please wait...", async () =>
        {
            _onlineResult = await _licenseManager.CheckinOnlineAsync();
            _showRemoteCheckinHelp = ShouldShowRemoteCheckinHelp(_onlineResult);
            await RefreshOnlineDetailsAsync();
            RefreshUi();
        });
    }

    private async void RequestDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        await RunBusyActionAsync("Requesting license details, please wait...", async () =>
        {
            await RefreshOnlineDetailsAsync(OnlineProductKeyTextBox.Text);
            RefreshUi();
        });
    }

    private async void CopySupportRequestButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(BuildRemoteCheckinRequestText());
            // Example: clicks at 0 s and 0.5 s give versions 1 and 2. At 1 s the first
            // continuation sees 1 ≠ 2 and leaves "Copied", and at 1.5 s the second restores the
            // label.
            int feedbackVersion = ++_copySupportRequestFeedbackVersion;
            CopySupportRequestButton.Content = CopySupportRequestCopiedButtonText;
            await Task.Delay(TimeSpan.FromSeconds(1));
            if (feedbackVersion == _copySupportRequestFeedbackVersion)
            {
                CopySupportRequestButton.Content = CopySupportRequestButtonText;
            }
        }
        catch (Exception ex)
        {
            // Clipboard access can throw, for instance when another process holds the clipboard
            // open. The label is reset, and the user is told to copy the details by hand.
            CopySupportRequestButton.Content = CopySupportRequestButtonText;
            MessageBox.Show(
                this,
                $"Could not copy the license support information to the clipboard.{Environment.NewLine}{Environment.NewLine}Please copy the details shown below manually and email them to {RemoteCheckinSupportEmail}.{Environment.NewLine}{Environment.NewLine}{ex.Message}",
                "Clipboard Copy Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void RefreshOfflineButton_Click(object sender, RoutedEventArgs e)
    {
        // Re-reads the offline license as it stands, without importing anything.
        _offlineResult = _licenseManager.ValidateOfflineLicense();
        RefreshUi();
    }

    private void ImportOfflineButton_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new()
        {
            Title = "Select Offline License File",
            Filter = "License files (*.key;*.jwt;*.txt)|*.key;*.jwt;*.txt|All files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        // ShowDialog returns false or null on cancel; only an explicit true imports the file.
        bool? result = dialog.ShowDialog(this);
        if (result == true)
        {
            // The import's result replaces the offline result whether it passed or failed, so the
            // status text shows the outcome.
            _offlineResult = _licenseManager.ImportOfflineLicense(dialog.FileName);
            RefreshUi();
        }
    }

    private void ContinueWithOfflineButton_Click(object sender, RoutedEventArgs e)
    {
        // Revalidates instead of trusting the displayed result, so the decision uses the license
        // as it is now. An invalid result only redraws the status and keeps the window open.
        _offlineResult = _licenseManager.ValidateOfflineLicense();
        RefreshUi();
        if (!_offlineResult.IsValid)
        {
            return;
        }

        // Makes the offline result the manager's current one before reporting success to the
        // caller.
        _licenseManager.SetCurrentValidationResult(_offlineResult);
        DialogResult = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // An invalid current license, or one the manager flags for shutdown, ends the application
        // instead of returning to it.
        if (ShouldForceExit())
        {
            DialogResult = false;
            Application.Current.Shutdown();
            return;
        }

        if (_startupGateMode)
        {
            // Setting DialogResult on a window shown with ShowDialog closes it, so no Close call
            // is needed here.
            DialogResult = true;
            return;
        }

        Close();
    }

    private void RefreshUi()
    {
        // Online counts as active only when the manager's current result is valid and this
        // window's online result is a valid online one. For example, a successful check-in leaves
        // the online result invalid, which re-enables Checkout and makes the key box editable
        // again.
        bool onlineActive = _licenseManager.CurrentValidationResult.IsValid && _onlineResult.Mode == LicenseMode.Online && _onlineResult.IsValid;

        // Computed once so the Exit/Close label matches ShouldForceExit for this redraw.
        bool requiresShutdown = ShouldForceExit();
        UpdateSummaryBanner();
        OnlineStatusTextBlock.Text = FormatResult(_onlineResult, "online", _licenseManager.GetOnlineCheckoutRemainingDays());
        OfflineStatusTextBlock.Text = FormatResult(_offlineResult, "offline");
        UpdateOfflineVisibility();
        ContinueWithOfflineButton.Visibility = _startupGateMode ? Visibility.Visible : Visibility.Collapsed;
        // Continuing offline is possible only when the last offline validation passed.
        ContinueWithOfflineButton.IsEnabled = !_isBusy && _offlineResult.IsValid;
        CheckoutButton.IsEnabled = !_isBusy && !onlineActive;
        CheckinButton.IsEnabled = !_isBusy && onlineActive;
        RequestDetailsButton.IsEnabled = !_isBusy;
        CopySupportRequestButton.IsEnabled = !_isBusy;
        RefreshOfflineButton.IsEnabled = !_isBusy;
        ImportOfflineButton.IsEnabled = !_isBusy;
        OnlineProductKeyTextBox.IsEnabled = !_isBusy;
        // While a key is checked out, the box is read-only and drawn with the locked brushes, so
        // the key cannot change until check-in.
        OnlineProductKeyTextBox.IsReadOnly = onlineActive;
        OnlineProductKeyTextBox.Background = onlineActive ? LockedProductKeyBackgroundBrush : EditableProductKeyBackgroundBrush;
        OnlineProductKeyTextBox.BorderBrush = onlineActive ? LockedProductKeyBorderBrush : EditableProductKeyBorderBrush;
        OnlineProductKeyTextBox.Foreground = onlineActive ? LockedProductKeyForegroundBrush : EditableProductKeyForegroundBrush;
        CloseButton.IsEnabled = !_isBusy;
        CloseButton.Content = requiresShutdown ? "Exit" : "Close";
        BusyTextBlock.Text = _busyMessage;
        // The busy panel appears only when an action supplied a message.
        BusyPanel.Visibility = _isBusy && !string.IsNullOrWhiteSpace(_busyMessage)
            ? Visibility.Visible
            : Visibility.Collapsed;
        RemoteCheckinHelpBorder.Visibility = _showRemoteCheckinHelp
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void UpdateSummaryBanner()
    {
        bool isActive = _licenseManager.CurrentValidationResult.IsValid;
        SummaryTextBlock.Text = isActive ? "License is Active" : "License is not Active";
        SummaryBorder.Background = isActive ? ActiveSummaryBackgroundBrush : InactiveSummaryBackgroundBrush;
        SummaryBorder.BorderBrush = isActive ? ActiveSummaryBorderBrush : InactiveSummaryBorderBrush;
    }

    private void UpdateOfflineVisibility()
    {
        // Returns without change if either named element is still null, which is the case if this
        // runs before InitializeComponent has assigned them.
        if (OfflineOptionsPanel is null || UseOfflineCheckBox is null)
        {
            return;
        }

        OfflineOptionsPanel.Visibility = UseOfflineCheckBox.IsChecked == true
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private static string FormatResult(LicenseValidationResult result, string label, int? onlineCheckoutRemainingDays = null)
    {
        // The label must be non-empty because its first letter is upper-cased; for example,
        // "offline" with a valid result gives "Offline status: Valid".
        List<string> lines = new()
        {
            $"{char.ToUpperInvariant(label[0])}{label[1..]} status: {(result.IsValid ? "Valid" : "Invalid")}"
        };

        // The message is added only for invalid results.
        if (!result.IsValid && !string.IsNullOrWhiteSpace(result.Message))
        {
            lines.Add(result.Message);
        }

        // Grace days are shown under either label whenever the result carries them.
        if (result.GraceDaysRemaining.HasValue)
        {
            lines.Add($"Offline grace remaining: {result.GraceDaysRemaining.Value} day(s)");
        }

        // Remaining checkout days appear only in the online block and only while that result is
        // valid. For example, a valid result with 5 adds "Offline checkout remaining: 5 day(s)".
        if (string.Equals(label, "online", StringComparison.OrdinalIgnoreCase) &&
            result.IsValid &&
            onlineCheckoutRemainingDays.HasValue)
        {
            lines.Add($"Offline checkout remaining: {onlineCheckoutRemainingDays.Value} day(s)");
        }

        return string.Join(Environment.NewLine, lines);
    }

    private async Task RunBusyActionAsync(Func<Task> action)
    {
        await RunBusyActionAsync(null, action);
    }

    private async Task RefreshOnlineDetailsAsync(string? productKey = null)
    {
        // Whatever text the manager returns replaces the details box, which
        // BuildRemoteCheckinRequestText later reads.
        OnlineDetailsTextBox.Text = await _licenseManager.RequestOnlineDetailsAsync(productKey);
    }

    private string BuildRemoteCheckinRequestText()
    {
        // Falls back to a fixed request sentence when no details have been loaded.
        string licenseDetails = string.IsNullOrWhiteSpace(OnlineDetailsTextBox.Text)
            ? "License details were unavailable. Please help with a remote license check-in request."
            : OnlineDetailsTextBox.Text.Trim();
        string productKey = OnlineProductKeyTextBox.Text?.Trim() ?? string.Empty;
        // The identifier is searched for in the details text, so it is found only if the details
        // contain a "License Identifier:" line.
        string? licenseIdentifier = TryExtractLicenseIdentifier(licenseDetails);

        List<string> lines = new()
        {
            "Please help with a remote license check-in.",
        };

        if (!string.IsNullOrWhiteSpace(licenseIdentifier))
        {
            lines.Add("License Identifier: " + licenseIdentifier);
        }

        if (!string.IsNullOrWhiteSpace(productKey))
        {
            lines.Add("Product Key: " + productKey);
        }

        // A blank line separates the summary header from the full details.
        lines.Add(string.Empty);
        lines.Add(licenseDetails);

        return string.Join(Environment.NewLine, lines);
    }

    private async Task RunBusyActionAsync(string? busyMessage, Func<Task> action)
    {
        // A second action started while one runs is dropped silently, not queued. For example,
        // clicking Checkout during the Loaded refresh does nothing.
        if (_isBusy)
        {
            return;
        }

        try
        {
            _isBusy = true;
            _busyMessage = busyMessage ?? string.Empty;
            RefreshUi();
            await action();
        }
        finally
        {
            // Runs even when the action throws, so the controls are re-enabled; the exception
            // still propagates to the calling handler.
            _isBusy = false;
            _busyMessage = string.Empty;
            RefreshUi();
        }
    }

    private void LicenseWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Unsubscribes first so no status event reaches a window that is closing.
        _licenseManager.StatusChanged -= LicenseManager_StatusChanged;

        if (ShouldForceExit())
        {
            // Shutting down here covers closing from the title bar as well as from the Close
            // button.
            Application.Current.Shutdown();
            return;
        }

        if (_startupGateMode)
        {
            // In gate mode any close, including one from the title bar, reports true to the
            // caller.
            if (DialogResult != true)
            {
                DialogResult = true;
            }
        }
    }

    private void LicenseManager_StatusChanged(object? sender, EventArgs e)
    {
        // If the event is raised on another thread, the refresh is queued to this window's
        // dispatcher, because WPF controls can only be touched from their own thread.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.BeginInvoke((Action)RefreshResultsFromManager);
            return;
        }

        RefreshResultsFromManager();
    }

    private void RefreshResultsFromManager()
    {
        // Only the online result is taken from the manager, and the offline result stays as last
        // validated here. A current result in online mode is used directly; otherwise the stored
        // online status is read.
        _onlineResult = _licenseManager.CurrentValidationResult.Mode == LicenseMode.Online
            ? _licenseManager.CurrentValidationResult
            : _licenseManager.GetStoredOnlineStatus();
        RefreshUi();
    }

    private static bool IsSuccessfulOnlineCheckin(LicenseValidationResult result)
    {
        // A successful check-in is recognised only by this exact message text together with an
        // invalid online result.
        return result.Mode == LicenseMode.Online &&
               result.IsValid == false &&
               string.Equals(result.Message, "Online license checked in successfully.", StringComparison.Ordinal);
    }

    private static bool ShouldShowRemoteCheckinHelp(LicenseValidationResult result)
    {
        // Help is offered only for online failures.
        if (result.Mode != LicenseMode.Online || result.IsValid)
        {
            return false;
        }

        if (IsSuccessfulOnlineCheckin(result))
        {
            return false;
        }

        string message = result.Message?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(message))
        {
            return false;
        }

        // These messages mean no key was entered or stored, which a remote check-in cannot help
        // with; every other non-empty online failure shows the help panel.
        return !string.Equals(message, "Enter an online product key before checking out a license.", StringComparison.Ordinal) &&
               !string.Equals(message, "No stored online product key is available to check in.", StringComparison.Ordinal) &&
               !string.Equals(message, "No online product key is configured.", StringComparison.Ordinal);
    }

    private static string? TryExtractLicenseIdentifier(string? details)
    {
        if (string.IsNullOrWhiteSpace(details))
        {
            return null;
        }

        // Splits on both CRLF and LF and drops blank lines.
        string[] lines = details.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string line in lines)
        {
            // The first matching line wins, and the prefix is matched case-insensitively. For
            // example, "license identifier:  A1 " yields "A1", and a line with nothing after the
            // colon yields null.
            if (line.StartsWith("License Identifier:", StringComparison.OrdinalIgnoreCase))
            {
                string value = line["License Identifier:".Length..].Trim();
                return string.IsNullOrWhiteSpace(value) ? null : value;
            }
        }

        return null;
    }

    private bool ShouldForceExit()
    {
        // True when the manager's current result is invalid, or when the manager requires shutdown
        // regardless.
        return !_licenseManager.CurrentValidationResult.IsValid ||
               _licenseManager.RequiresShutdownForInvalidLicense;
    }

    /// <summary>
    /// Shared static brushes for the summary banner and the product key box, each built once
    /// through CreateBrush.
    /// </summary>
    private static readonly Brush ActiveSummaryBackgroundBrush = CreateBrush(Color.FromRgb(228, 244, 228));
    private static readonly Brush ActiveSummaryBorderBrush = CreateBrush(Color.FromRgb(148, 196, 148));
    private static readonly Brush InactiveSummaryBackgroundBrush = CreateBrush(Color.FromRgb(248, 228, 228));
    private static readonly Brush InactiveSummaryBorderBrush = CreateBrush(Color.FromRgb(214, 148, 148));
    private static readonly Brush EditableProductKeyBackgroundBrush = CreateBrush(Colors.White);
    private static readonly Brush EditableProductKeyBorderBrush = CreateBrush(Color.FromRgb(171, 173, 179));
    private static readonly Brush EditableProductKeyForegroundBrush = CreateBrush(Color.FromRgb(0, 0, 0));
    private static readonly Brush LockedProductKeyBackgroundBrush = CreateBrush(Color.FromRgb(242, 242, 242));
    private static readonly Brush LockedProductKeyBorderBrush = CreateBrush(Color.FromRgb(186, 186, 186));
    private static readonly Brush LockedProductKeyForegroundBrush = CreateBrush(Color.FromRgb(108, 108, 108));

    private static Brush CreateBrush(Color color)
    {
        SolidColorBrush brush = new(color);
        // Freezing makes the brush read-only, which lets one static instance be used by every
        // window and thread.
        brush.Freeze();
        return brush;
    }
}
