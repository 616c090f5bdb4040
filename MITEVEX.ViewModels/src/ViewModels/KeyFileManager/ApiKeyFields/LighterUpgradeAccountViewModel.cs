/*
 * Lets a user request a Plus or Premium tier for one Lighter account, then waits for the change to
 * show up. The constructor starts a three-second poll on the UI scheduler that asks the pre-load
 * service whether the account's tier is supported. Once the answer is yes, the poll cancels the
 * exposed CancellationToken. It also queues a single fetch of staked LIT. The two tier commands
 * share CanChangeAccountTier, which locks both while a request is in flight, and they report
 * progress through StatusMessage. Dispose releases the token source and stops the poll.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;

public partial class LighterUpgradeAccountViewModel : ViewModelBase, IDisposable
{
    private readonly IDisposable _checkAccountTierSubscription;
    private readonly IApiKeyPreLoadService _apiKeyPreLoadService;
    private readonly string _apiKey;
    private readonly string _secret;
    private readonly string _accountIndex;
    /// <summary>
    /// Backs CancellationToken, so anything observing that token sees it cancelled after a poll
    /// reports the tier as supported.
    /// </summary>
    private CancellationTokenSource? _cancellationSource = new();

    public CancellationToken CancellationToken { get; }
    public string AccountName { get; }
    public string AccountIndex { get; }
    public string Exchange { get; } = WebService.Models.ExchangeName.Lighter.ToFriendlyName();
    public string AccountTierInfoUrl { get; } = "https://apidocs.lighter.xyz/docs/account-types";
    /// <summary>
    /// Set by each poll. Its setter raises no change notification.
    /// </summary>
    public bool IsAccountTierSupported { get; private set; }

    [ObservableProperty]
    public partial decimal? StakedLit { get; private set; }

    [ObservableProperty]
    public partial string? StatusMessage { get; private set; }

    /// <summary>
    /// Starts true and is cleared only while ChangeAccountTier runs. The attributes re-query both
    /// tier commands' CanExecute on every change.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(UpgradeAccountToPlusCommand))]
    [NotifyCanExecuteChangedFor(nameof(UpgradeAccountToPremiumCommand))]
    public partial bool CanChangeAccountTier { get; private set; } = true;

    public LighterUpgradeAccountViewModel(IApiKeyPreLoadService apiKeyPreLoadService, string apiKey, string secret, string accountIndex, string accountName)
    {
        CancellationToken = _cancellationSource.Token;
        _apiKeyPreLoadService = apiKeyPreLoadService;
        _apiKey = apiKey;
        _secret = secret;
        _accountIndex = accountIndex;

        AccountIndex = accountIndex;
        AccountName = accountName;

        // Each tick starts a check without waiting for the previous one. The poll keeps running
        // after a supported answer until Dispose.
        _checkAccountTierSubscription = Observable.Interval(TimeSpan.FromSeconds(3))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(async _ => await CheckIfAccountTierUpgraded())
            .Subscribe();

        // One fetch, queued on the main scheduler rather than awaited inside the constructor.
        RxApp.MainThreadScheduler.Schedule(async () => await UpdateStakedLit());
    }

    private async Task CheckIfAccountTierUpgraded()
    {
        try
        {
            // A null answer counts as not supported, so an unknown result leaves the token alone.
            var isSupported = await _apiKeyPreLoadService.IsLighterAccountTierSupported(_apiKey, _secret, _accountIndex) ?? false;
            IsAccountTierSupported = isSupported;

            // Cancelling an already cancelled source does nothing, so repeated supported answers
            // on later ticks add no effect.
            if (isSupported)
                _cancellationSource?.Cancel();
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the next tick tries again.
            await GlobalServices.Logger.Error(ex, nameof(CheckIfAccountTierUpgraded));
        }
    }

    public async Task UpdateStakedLit()
    {
        try
        {
            // If this throws, StakedLit keeps its previous value.
            StakedLit = await _apiKeyPreLoadService.TryGetLighterEffectiveLitStakes(_apiKey, _secret, _accountIndex);
        }
        catch (Exception ex)
        {
            await GlobalServices.Logger.Error(ex, nameof(UpdateStakedLit));
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangeAccountTier))]
    public Task UpgradeAccountToPremium() => ChangeAccountTier("premium", "Premium");

    [RelayCommand(CanExecute = nameof(CanChangeAccountTier))]
    public Task UpgradeAccountToPlus() => ChangeAccountTier("plus", "Plus");

    private async Task ChangeAccountTier(string tier, string tierDisplayName)
    {
        try
        {
            // Cleared before the await, which disables both commands so a second click cannot
            // start a parallel request.
            CanChangeAccountTier = false;
            StatusMessage = $"Requesting {tierDisplayName} account...";

            var (success, error) = await _apiKeyPreLoadService.ChangeLighterAccountTier(_apiKey, _secret, _accountIndex, tier);

            // A false result is a handled outcome. It gets a message and a warning log, not an
            // exception.
            if (!success)
            {
                StatusMessage = $"Failed to switch to {tierDisplayName} account: {error}";
                await GlobalServices.Logger.Warn($"Failed to switch Lighter account {_accountIndex} to {tierDisplayName}: {error}");

                return;
            }

            // Success does not set IsAccountTierSupported. That is left to the polling check.
            StatusMessage = $"{tierDisplayName} account requested. Waiting for Lighter to confirm...";
        }
        catch (Exception ex)
        {
            StatusMessage = $"Failed to switch to {tierDisplayName} account.";
            await GlobalServices.Logger.Error_UI(ex, nameof(ChangeAccountTier));
        }
        finally
        {
            // Runs after success, failure and exceptions alike, re-enabling both commands.
            CanChangeAccountTier = true;
        }
    }

    [RelayCommand]
    private void ShowAccountTierInfo()
    {
        try
        {
            // With UseShellExecute the address is passed to the operating system's default handler
            // rather than run as a program.
            Process.Start(new ProcessStartInfo
            {
                FileName = AccountTierInfoUrl,
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // The logging call is not awaited because the command is synchronous.
            GlobalServices.Logger.Error_UI(ex, nameof(ShowAccountTierInfo));
        }
    }

    public void Dispose()
    {
        _cancellationSource?.Dispose();
        _checkAccountTierSubscription.Dispose();
    }
}
