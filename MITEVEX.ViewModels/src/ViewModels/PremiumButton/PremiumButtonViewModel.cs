/*
 * View model for a premium button that shows whether the user is a guest, has trial credit left or
 * has run out, and offers commands to log in or register, acknowledge the billing policy, open
 * billing, or start trading. The constructor resolves services, loads algorithm descriptions, and
 * subscribes to credit changes, billing-policy acknowledgements and sign-in changes; Dispose
 * detaches those same three. Credit changes drive AvailableCreditsChangedCallback, which fetches
 * the acknowledged policies at most every three seconds and sets TrialVolume, HasTrialVolume and
 * TrialVolumeExpired. A reactive chain derives IsGuestOrTrial from those flags and IsGuest.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using ReactiveUI.Binding;
using ReactiveUI.Binding.Generated.Interceptors;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.EngineModels.Algos.Execution;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.SubscriptionModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Authentication.Guest;
using MITEVEX.ViewModels.ViewModels.Billing;
using MITEVEX.ViewModels.ViewModels.WelcomeGift;
using MITEVEX.WebService.Billing;
using MITEVEX.WebService.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace MITEVEX.ViewModels.ViewModels.PremiumButton;

public partial class PremiumButtonViewModel : ViewModelBase, IDisposable
{
    [ObservableProperty]
    public partial bool IsGuest { get; set; }

    [ObservableProperty]
    public partial bool HasTrialVolume { get; set; }

    [ObservableProperty]
    public partial bool TrialVolumeExpired { get; set; }

    /// <summary>
    /// Derived value, kept current by the WhenAnyValue chain in the constructor; true when any of
    /// IsGuest, HasTrialVolume or TrialVolumeExpired is true.
    /// </summary>
    [ObservableProperty]
    public partial bool IsGuestOrTrial { get; set; }

    /// <summary>
    /// Remaining credit as a whole-dollar string with group separators, or "$0" once the trial has
    /// run out.
    /// </summary>
    [ObservableProperty]
    string trialVolume;

    [ObservableProperty]
    string smartTwapDesc;

    [ObservableProperty]
    string adaptiveChaseDesc;

    [ObservableProperty]
    string iceBergDesc;

    [ObservableProperty]
    string wickCatcherDesc;

    [ObservableProperty]
    string automationsDesc;

    private readonly IBillingCashier _cashier;
    private readonly IBillingWebservice _billingWebservice;

    /// <summary>
    /// True only while UserServiceOnAcknowledgedBillingPoliciesChanged is running, so that refresh
    /// fetches policies even inside the three-second window.
    /// </summary>
    private bool _skipPolicyCheckDelay = false;
    /// <summary>
    /// Static, so it is shared by every instance: RegisterCommand writes it and both commands pass
    /// it to WelcomeGiftViewModel.Show, so LoginCommand sees the last email stored by any instance,
    /// or null.
    /// </summary>
    private static string? _successfullRegisteredEmail;
    /// <summary>
    /// Null until the first successful fetch; while null, the callback clears both trial flags.
    /// </summary>
    private List<AcknowledgedBillingPolicy>? _acknowledgedBillingPolicies;


    public ICommand LoginCommand { get; }
    public ICommand RegisterCommand { get; }

    /// <summary>
    /// The register-or-log-in prompt shown to guests.
    /// </summary>
    public GuestRegisterPromptViewModel GuestRegisterPrompt => field ??= new GuestRegisterPromptViewModel(this);

    /// <summary>
    /// StartTrading cancels this token; code holding it sees the cancellation once that command
    /// runs.
    /// </summary>
    public CancellationToken CancellationToken => _cancellationTokenSource.Token;

    private readonly CancellationTokenSource _cancellationTokenSource = new();
    /// <summary>
    /// MinValue makes the first policy check fall outside the three-second window.
    /// </summary>
    private DateTime _lastTimePolicesCheckedUtc = DateTime.MinValue;

    public PremiumButtonViewModel()
    {
        var provider = Ioc.Default.GetRequiredService<IServiceProvider>();
        // A missing user counts as a guest; CredentialsOnSignedInUserChanged repeats this
        // expression.
        IsGuest = DesktopServices.Credentials.SignedInUser == null || DesktopServices.Credentials.SignedInUser.IsGuest();

        _cashier = provider.GetRequiredService<IBillingCashier>();
        // Dispose passes the same callback with OnDisposing, so both calls must use this method.
        _cashier.SubscribeToAvailableCreditsChanged(SWSubscribeType.OnAddCharge, AvailableCreditsChangedCallback);

        _billingWebservice = provider.GetRequiredService<IBillingWebservice>();

        var algoDescriptionService = provider.GetRequiredService<MITEVEX.Models.Interfaces.Algos.Execution.IExecutionAlgoHelper>();
        SmartTwapDesc = algoDescriptionService.GetAlgoDescription(ExecutionAlgoName.SmartTwap);
        AdaptiveChaseDesc = algoDescriptionService.GetAlgoDescription(ExecutionAlgoName.WicElimination);
        IceBergDesc = algoDescriptionService.GetAlgoDescription(ExecutionAlgoName.Iceberg);
        WickCatcherDesc = algoDescriptionService.GetAlgoDescription(ExecutionAlgoName.MarketWicker);
        AutomationsDesc =
@"A powerful tool to enhance your trading activities.

Off exchange conditional ordering. Place time and price-based conditions that trigger actions across multiple exchanges and instruments.";

        // WhenAnyValue emits the current values on subscription and again on each change. Example:
        // IsGuest false, HasTrialVolume false, TrialVolumeExpired true gives IsGuestOrTrial true.
        this.WhenAnyValue(x => x.IsGuest, x => x.HasTrialVolume, x => x.TrialVolumeExpired)
            .Do(x => { IsGuestOrTrial = IsGuest || HasTrialVolume || TrialVolumeExpired; })
            .Subscribe();

        DesktopServices.UserService.AcknowledgedBillingPoliciesChanged += UserServiceOnAcknowledgedBillingPoliciesChanged;
        DesktopServices.Credentials.OnSignedInUserChanged += CredentialsOnSignedInUserChanged;

        LoginCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async x =>
        {
            // Errors are logged rather than rethrown, so a failed dialog does not fault the
            // command.
            try
            {
                var authenticationViewModel = provider.GetRequiredService<AuthenticationFromGuestViewModel>();

                var config = new WindowDialogConfig
                {
                    Content = authenticationViewModel,
                    CancellationToken = authenticationViewModel.Token,
                    CanClose = true,
                    InitialSize = new DialogSize(800, 620),
                };

                await DesktopServices.WindowDialogService.ShowDialog(config);
                await WelcomeGiftViewModel.Show(provider, _successfullRegisteredEmail);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, ".ctor");
            }
        });

        RegisterCommand = ReactiveUI.ReactiveCommand.CreateFromTask(async x =>
        {
            try
            {
                var authenticationViewModel = provider.GetRequiredService<AuthenticationFromGuestViewModel>();
                // Switches the dialog to the registration view before it is shown; LoginCommand
                // skips this step.
                authenticationViewModel.SwitchToRegsitration();

                var config = new WindowDialogConfig
                {
                    Content = authenticationViewModel,
                    CancellationToken = authenticationViewModel.Token,
                    CanClose = true,
                    InitialSize = new DialogSize(800, 620)
                };

                await DesktopServices.WindowDialogService.ShowDialog(config);

                // Read after the dialog closes and before Dispose, so the email survives disposal
                // of the view model.
                _successfullRegisteredEmail = authenticationViewModel.SuccessfullRegisteredEmail;
                authenticationViewModel.Dispose();

                await WelcomeGiftViewModel.Show(provider, _successfullRegisteredEmail);
            }
            catch (Exception ex)
            {
                await GlobalServices.Logger.Error_UI(ex, ".ctor");
            }
        });
    }


    private async Task AvailableCreditsChangedCallback(EmptyBufferType arg)
    {
        try
        {
            // Guests get no trial state, so their flags keep their last values.
            if (!IsGuest)
            {
                // A fetch is considered only while the current policy id is absent from the cached
                // list; once it is present, no further requests are made.
                if (_acknowledgedBillingPolicies == null || _acknowledgedBillingPolicies.All(x => x.PolicyId != DesktopServices.BillingPolicy.BillingPolicyId))
                {
                    // The last check must be more than three seconds old. Example: checked at
                    // 10:00:00 and called at 10:00:02, the fetch is skipped and the cached list is
                    // reused.
                    if (_skipPolicyCheckDelay || _lastTimePolicesCheckedUtc < DateTime.UtcNow.AddSeconds(-3))
                    {
                        _acknowledgedBillingPolicies = await DesktopServices.UserService.GetAcknowledgedBillingPolicies();
                        _lastTimePolicesCheckedUtc = DateTime.UtcNow;
                    }
                }

                // The policy is still unacknowledged, so trial credit is shown; a null list falls
                // through to clearing both flags.
                if (_acknowledgedBillingPolicies != null && _acknowledgedBillingPolicies.All(x => x.PolicyId != DesktopServices.BillingPolicy.BillingPolicyId))
                {
                    // A null balance makes the lifted comparison false, which leads to the expired
                    // branch.
                    if ((long?)_cashier.CurrentCreditBalance > 0)
                    {
                        // N0 rounds to whole units with culture group separators; for example,
                        // 2500 becomes "$2,500".
                        TrialVolume = $"${_cashier.CurrentCreditBalance:N0}";
                        TrialVolumeExpired = false;
                        HasTrialVolume = true;
                        return;
                    }

                    TrialVolume = "$0";
                    TrialVolumeExpired = true;
                    HasTrialVolume = false;
                    return;
                }

                // Chained assignment sets both flags to false; an acknowledged policy leaves no
                // trial state to show.
                TrialVolumeExpired =
                HasTrialVolume = false;
            }
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(AvailableCreditsChangedCallback));
        }
    }

    private async void UserServiceOnAcknowledgedBillingPoliciesChanged(object? sender, EventArgs e)
    {
        try
        {
            // The flag is set before the await and cleared in finally, so only this refresh
            // bypasses the throttle, even when it throws.
            _skipPolicyCheckDelay = true;
            await AvailableCreditsChangedCallback(EmptyBufferType.Empty);
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(UserServiceOnAcknowledgedBillingPoliciesChanged));
        }
        finally
        {
            _skipPolicyCheckDelay = false;
        }
    }

    private void CredentialsOnSignedInUserChanged(object? sender, EventArgs e)
    {
        try
        {
            // The assignment runs through the dispatcher instead of on the thread that raised the
            // event; the reactive chain then recomputes IsGuestOrTrial.
            PlatformServices.Dispatcher.Post(() =>
            {
                IsGuest = DesktopServices.Credentials.SignedInUser == null || DesktopServices.Credentials.SignedInUser.IsGuest();
            });
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(CredentialsOnSignedInUserChanged));
        }
    }

    [RelayCommand]
    private void StartTrading()
    {
        try
        {
            // If this runs after Dispose, Cancel throws ObjectDisposedException, which is caught
            // and logged here.
            _cancellationTokenSource.Cancel();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(StartTrading));
        }
    }

    [RelayCommand]
    private async Task BillingPolicyUnderstood()
    {
        try
        {
            // Only records the acknowledgement; this method does not change the trial flags
            // itself.
            await DesktopServices.UserService.AcknowledgeCurrentBillingPolicy();
        }
        catch (Exception ex)
        {
            GlobalServices.Logger.Error_UI(ex, nameof(BillingPolicyUnderstood));
        }
    }

    [RelayCommand]
    private async Task ShowBillingPage()
    {
        try
        {
            // A new billing view model is created for each opening and disposed after its dialog
            // returns.
            var billing = new BillingViewModel(_cashier, _billingWebservice);

            await DesktopServices.WindowDialogService.ShowDialog(
                new WindowDialogConfig()
                {
                    Title = "Billing",
                    Content = billing,
                    InitialSize = new DialogSize(1175, 1000),
                    MinimumSize = new DialogSize(1000, 800),
                    CancellationToken = billing.CancellationToken
                });

            billing.Dispose();
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error_UI(ex, nameof(ShowBillingPage));
        }
    }

    #region IDisposable

    /// <summary>
    /// Removes the two event handlers added in the constructor and tells the cashier to drop the
    /// credit callback, then disposes the token source that StartTrading cancels.
    /// </summary>
    public void Dispose()
    {
        DesktopServices.UserService.AcknowledgedBillingPoliciesChanged -= UserServiceOnAcknowledgedBillingPoliciesChanged;
        DesktopServices.Credentials.OnSignedInUserChanged -= CredentialsOnSignedInUserChanged;
        _cashier.SubscribeToAvailableCreditsChanged(SWSubscribeType.OnDisposing, AvailableCreditsChangedCallback);
        _cancellationTokenSource.Dispose();
    }

    #endregion

}
