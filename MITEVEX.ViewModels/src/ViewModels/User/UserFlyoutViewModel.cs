/*
 * Backs a side-bar flyout with four commands. Each one closes the menu, then awaits a settings
 * window or a modal dialog, and logs any exception through the UI error logger instead of letting
 * it escape. It also tracks whether the signed-in user is a guest, using the injected credentials
 * source. The user and billing services are held only to build the content view-models for the OTP
 * reset and billing dialogs.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Authentication.SetupOTP;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.Settings;
using MITEVEX.ViewModels.ViewModels.SideBar;
using MITEVEX.ViewModels.ViewModels.WelcomeGift;
using MITEVEX.WebService.Models;
using MITEVEX.Utilities;

namespace MITEVEX.ViewModels.ViewModels.User;

/// <summary>
/// Side-bar flyout that hosts global user actions — settings, OTP reset, billing and welcome gift.
/// Every action closes the flyout before launching its window/dialog.
/// </summary>
public partial class UserFlyoutViewModel : SideBarItemContentBase
{
    private readonly IUserService _userService;
    private readonly IBillingWebservice _billingService;
    private readonly IBillingCashier _billingCashier;

    public UserFlyoutViewModel(IUserService userService, IBillingWebservice billingService, IBillingCashier billingCashier, IBillingCredentials credentials)
    {
        _userService = userService;
        _billingService = billingService;
        _billingCashier = billingCashier;

        // The handler is subscribed first, and the current value is assigned on the next line, so
        // IsGuest reflects both the user present at construction and any later sign-in change; a
        // null signed-in user yields false.
        credentials.OnSignedInUserChanged += (_, _) => IsGuest = credentials.SignedInUser?.IsGuest() ?? false;
        IsGuest = credentials.SignedInUser?.IsGuest() ?? false;
    }

    /// <summary>
    /// Gets a value indicating whether the signed-in user is a guest.
    /// </summary>
    [ObservableProperty]
    public partial bool IsGuest { get; private set; }

    /// <summary>
    /// Opens the settings window on its General page.
    /// </summary>
    [RelayCommand]
    private async Task OpenSettings()
    {
        try
        {
            // Closing the flyout before the await keeps it from staying open while the settings
            // window is shown.
            TriggerMenuClosure();
            await SettingsViewModel.ShowUserSettingsDialog(SettingsViewPage.General);
        }
        catch (Exception e)
        {
            // The exception is logged under the command name and not rethrown, so the command's
            // task completes normally even when opening the window fails.
            await GlobalServices.Logger.Error_UI(e, nameof(OpenSettings));
        }
    }

    /// <summary>
    /// Opens the OTP reset dialog for the signed-in user.
    /// </summary>
    [RelayCommand]
    private async Task OpenResetOTP()
    {
        try
        {
            TriggerMenuClosure();

            // With no signed-in user, the reset dialog receives an empty username rather than
            // null.
            var username = DesktopServices.Credentials.SignedInUser?.Email ?? string.Empty;
            var content = new ResetOTPDialogContentViewModel(_userService, username);

            // The dialog's returned result is not read here, so this method does nothing further
            // after the dialog completes.
            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
            {
                Title = "Reset OTP",
                Content = content,
                YesText = "Proceed",
                NoText = "Cancel",
                InitialSize = new DialogSize(430, 575)
            });
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(OpenResetOTP));
        }
    }

    /// <summary>
    /// Opens the Billing window.
    /// </summary>
    [RelayCommand]
    private async Task OpenBilling()
    {
        try
        {
            TriggerMenuClosure();

            var billing = new BillingViewModel(_billingCashier, _billingService);
            // The dialog is configured with the billing view-model's own cancellation token, and
            // its minimum size stops it from shrinking below 1000 by 800.
            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
            {
                Title = "Billing",
                Content = billing,
                InitialSize = new DialogSize(1175, 1000),
                MinimumSize = new DialogSize(1000, 800),
                CancellationToken = billing.CancellationToken
            });

            // Disposal runs only after the awaited dialog completes, so the billing view-model
            // stays alive for as long as its window is open.
            billing.Dispose();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(OpenBilling));
        }
    }

    /// <summary>
    /// Opens the Welcome Gift promo window.
    /// </summary>
    [RelayCommand]
    private async Task OpenWelcomeGift()
    {
        try
        {
            TriggerMenuClosure();

            // A fresh welcome view-model is created on each invocation, and the dialog is
            // configured with that view-model's cancellation token.
            var content = new WelcomeGiftViewModel();
            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig
            {
                Title = "Welcome",
                InitialSize = new DialogSize(450, 560),
                MinimumSize = new DialogSize(450, 560),
                Content = content,
                CancellationToken = content.CancellationToken
            });
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(OpenWelcomeGift));
        }
    }
}
