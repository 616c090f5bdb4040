/*
 * Shows a welcome dialog with the user's credit right after registration. Show waits half a
 * second, then continues only if the signed-in email matches the registered one. It polls the
 * billing cashier every 100 ms until a credit balance exists, and skips the dialog when the credit
 * is zero or less or the current billing policy is already acknowledged. The dialog closes through
 * the view model's cancellation token, which the StartTrading command cancels.
 */
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.WelcomeGift;

public partial class WelcomeGiftViewModel : ViewModelBase
{
    /// <summary>
    /// Handed to the dialog config, so cancelling it through StartTrading closes the dialog.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource = new();

    public CancellationToken CancellationToken => _cancellationTokenSource.Token;

    public string BillingURL => "https://www.vendor-site.example/pricing";

    public static async Task Show(IServiceProvider provider, string successfullRegisteredEmail)
    {
        try             
        {
            await Task.Delay(500);

            var credentials = DesktopServices.Credentials;

            var email = ((IBillingCredentials)credentials).SignedInUser?.Email;

            if (email != successfullRegisteredEmail)
            {
                return;
            }

            var cashier = provider.GetRequiredService<IBillingCashier>();

            // No timeout: this loop waits for as long as the balance stays null.
            while (cashier.CurrentCreditBalance == null)
            {
                await Task.Delay(100);
            }

            var credit = cashier.CurrentCreditBalance;

            if (credit is <= 0)
            {
                return;
            }

            var acknowledgedBillingPolicies = await DesktopServices.UserService.GetAcknowledgedBillingPolicies();

            if (acknowledgedBillingPolicies != null)
            {
                if (acknowledgedBillingPolicies.Any(x => x.PolicyId == ((IBaseBillingPolicy)DesktopServices.BillingPolicy).BillingPolicyId))
                {
                    return;
                }
            }

            var vm = new WelcomeGiftViewModel();

            // N0 gives group separators and no decimals; for example 1500 shows as $1,500 under an
            // en-US culture.
            vm.WelcomeCredit = $"${credit:N0}";

            await DesktopServices.WindowDialogService.ShowDialog(new WindowDialogConfig()
            {
                Title = "Welcome",
                InitialSize = new DialogSize(450, 560),
                MinimumSize = new DialogSize(450, 560),
                Content = vm,
                CancellationToken = vm.CancellationToken
            });
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(Show));
        }
    }

    public WelcomeGiftViewModel()
    {
        WelcomeCredit = "$";
    }

    /// <summary>
    /// The source generator creates a WelcomeCredit property with change notification; the
    /// constructor seeds it with "$" until Show sets the amount.
    /// </summary>
    [ObservableProperty] private string _welcomeCredit;

    [RelayCommand]
    private void StartTrading()
    {
        _cancellationTokenSource.Cancel();
    }
}
