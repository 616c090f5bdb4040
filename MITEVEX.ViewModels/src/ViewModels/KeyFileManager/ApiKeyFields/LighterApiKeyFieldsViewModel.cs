/*
 * Drives an API key entry form: it watches the key, private key and account-index entries, looks
 * up an L1 address and a key index, then repeatedly checks whether the account tier is supported
 * and whether the builder code is signed. All of these flags are folded into one
 * CurrentLighterApiKeyFieldsState value. The constructor wires the flow as a chain of reactive
 * pipelines. An entry change resets the looked-up values to their placeholder texts, which clears
 * AreAccountDetailsResolved and CanPerformChecks, and that in turn resets the tier and approval
 * results. UpdateL1Address and UpdateKeyIndex share one semaphore, and commands open info dialogs,
 * an upgrade dialog or a browser page.
 */
using System;
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Disposables.Fluent;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ReactiveUI;
using ReactiveUI.Binding;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.WebService.Models;
using static MITEVEX.ViewModels.Services.DesktopServices;

namespace MITEVEX.ViewModels.ViewModels.KeyFileManager.ApiKeyFields;

public partial class LighterApiKeyFieldsViewModel : ApiKeyFieldsViewModel
{
    /// <summary>
    /// These placeholder texts double as "not resolved yet" markers. The state getter,
    /// AreAccountDetailsResolved and both update methods compare L1Address and KeyIndex against
    /// them.
    /// </summary>
    private const string _l1AddressDefaultText = "Auto filled from Account Index";
    private const string _keyIndexDefaultText = "Auto filled";
    
    private readonly IApiKeyEntryHelper _apiKeyEntryHelper;
    private readonly CompositeDisposable _disposeAll = new();
    /// <summary>
    /// With a single slot, UpdateL1Address and UpdateKeyIndex never run at the same time, whether
    /// they are started by the pipelines or by UpdateExchangeDetailObservables.
    /// </summary>
    private readonly SemaphoreSlim _autoPopulateSemaphore = new(1, 1);
    
    /// <summary>
    /// Inputs of the last lookups, used by the early returns in the update methods.
    /// _lastAccountIndexChecked is written only by UpdateL1Address, but UpdateKeyIndex also reads
    /// it.
    /// </summary>
    private string? _lastAPIKeyChecked;
    private string? _lastAccountIndexChecked;
    
    public string L1Watermark { get; } = "L1 Address";
    
    public string L1ToolTipInfo { get; } = "Auto populated from Account Index.";
    
    public string ApiKeyIndexWatermark { get; } = "Key Index";
    
    public string ApiKeyIndexToolTipInfo { get; } = "Auto populated from Account Index and Public Key.";
    
    public string AccountIndexToolTipInfo { get; } = "Account Index associated with your api key.";
    
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))] 
    public partial string L1Address { get; private set; } = _l1AddressDefaultText;
    
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))] 
    public partial string KeyIndex { get; private set; } = _keyIndexDefaultText;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))] 
    public partial bool IsAccountIndexInvalid { get; private set; }
    
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))] 
    public partial bool IsApiKeyInvalid { get; private set; }

    [ObservableProperty] 
    public partial bool AreAccountDetailsResolved { get; private set; }

    [ObservableProperty] 
    public partial bool CanPerformChecks { get; private set; }
    
    [ObservableProperty]
    public partial bool RequiresSignedBuilderCode { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))]
    public partial bool IsIntegratorApproved { get; private set; }
    
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))]
    public partial bool IsAccountTierSupported { get; private set; }
    
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))]
    public partial bool IsCheckingIntegratorApproval { get; private set; }
    
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))]
    public partial bool IsCheckingAccountTier { get; private set; }
    
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CurrentLighterApiKeyFieldsState))]
    public partial bool IsFormComplete { get; private set; }
    
    /// <summary>
    /// Checks run in priority order and the first match wins. Example: the form is complete,
    /// neither entry is flagged invalid, both values are resolved, the tier check has finished and
    /// IsAccountTierSupported is false. That gives UpgradeAccountTier whatever the approval flags
    /// hold. If only KeyIndex still shows its placeholder, the result is ValidatingAccountDetails.
    /// </summary>
    public LighterApiKeyFieldsState CurrentLighterApiKeyFieldsState
    {
        get 
        {
            if (!IsFormComplete)
            {
                return LighterApiKeyFieldsState.Start;
            }
            
            if (IsAccountIndexInvalid || IsApiKeyInvalid)
            {
                return LighterApiKeyFieldsState.InvalidAccountDetails;
            }
            
            if (L1Address == _l1AddressDefaultText || KeyIndex == _keyIndexDefaultText)
            {
                return LighterApiKeyFieldsState.ValidatingAccountDetails;
            }
            
            if (IsCheckingAccountTier)
            {
                return LighterApiKeyFieldsState.CheckingAccountTier;
            }

            if (!IsAccountTierSupported)
            {
                return LighterApiKeyFieldsState.UpgradeAccountTier;
            }
            
            if (IsCheckingIntegratorApproval)
            {
                return LighterApiKeyFieldsState.CheckingIntegratorApproval;
            }
            
            if (!IsIntegratorApproved)
            {
                return LighterApiKeyFieldsState.ApproveIntegrator;
            }
            
            return LighterApiKeyFieldsState.IntegratorApproved;
        }
    }

    public LighterApiKeyFieldsViewModel(
        IBranTheBuilder branTheBuilder,
        ExchangeName exchangeName, 
        ExchangeSite exchangeSite, 
        Func<IOverlayDialogService> tryGetDialogService) 
        : base(branTheBuilder, exchangeName, exchangeSite, tryGetDialogService)
    {
        // Every lookup and URL request goes through IApiKeyEntryHelper, so a builder that doesn't
        // also implement it is rejected here.
        if (branTheBuilder is not IApiKeyEntryHelper apiKeyEntryHelper)
        {
            throw new Exception("Expected type IApiKeyEntryHelper but recieved IBranTheBuilder");
        }

        _apiKeyEntryHelper = apiKeyEntryHelper;

        // A signed builder code is demanded only for the Api site. On any other site
        // ValidateBuilderCodeIsSigned returns true at once.
        RequiresSignedBuilderCode = _exchangeSite == ExchangeSite.Api;
        
        // Passphrase carries the account index in this form: it is parsed as a long and named that
        // way in the messages. The form counts as complete only when all three entries are
        // non-empty.
        this.WhenAnyValue(x => x.ApiKey, x => x.ApiSecret, x => x.Passphrase)
            .Do(x =>
            {
                IsFormComplete = !string.IsNullOrEmpty(x.Property1) && !string.IsNullOrEmpty(x.Property2) && !string.IsNullOrEmpty(x.Property3);
            })
            .Subscribe()
            .DisposeWith(_disposeAll);
        
        this.WhenAnyValue(x => x.L1Address, x => x.KeyIndex)
            .Do(x =>
            {
                // Resolved means neither value is still showing its placeholder text.
                AreAccountDetailsResolved = x.Property1 != _l1AddressDefaultText &&  x.Property2 != _keyIndexDefaultText;
            } )
            .Subscribe()
            .DisposeWith(_disposeAll);
        
        this.WhenAnyValue(x => x.IsFormComplete, x => x.AreAccountDetailsResolved)
            .Do(x =>
            {
                // Tier and approval checks may start only once the form is complete and both
                // looked-up values are present.
                CanPerformChecks = x is { Property1: true, Property2: true };
            })
            .Subscribe()
            .DisposeWith(_disposeAll);
        
        // Each change of CanPerformChecks clears the tier result and shows "checking" when it is
        // true. CombineLatest with the two-second interval replays the latest value on every tick,
        // so the first check comes on the first tick. After that the check repeats every two
        // seconds until a true result stops it through the !IsAccountTierSupported filter.
        this.WhenAnyValue(x => x.CanPerformChecks)
            .Do(x =>
            {
                IsAccountTierSupported = false;
                IsCheckingAccountTier = x;
            })
            .CombineLatest(Observable.Interval(TimeSpan.FromMilliseconds(2000)))
            .Select(x => x.Item1)
            .Where(x => x)
            .Where(_ => !IsAccountTierSupported)
            .SelectMany(async x => await ValidateAccountTierIsSupported())
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(x =>
            {
                // A result is dropped if checks were disabled while the call was in flight. The
                // checking flag is still cleared.
                if (CanPerformChecks)
                {
                    IsAccountTierSupported = x;
                }
                
                IsCheckingAccountTier = false;
            })
            .Subscribe()
            .DisposeWith(_disposeAll);
        
        // This is the same polling scheme, gated on IsAccountTierSupported. Setting the tier
        // result in the previous pipeline therefore starts or resets the approval check.
        this.WhenAnyValue(x => x.IsAccountTierSupported)
            .Do(x =>
            {
                IsIntegratorApproved = false;
                IsCheckingIntegratorApproval = x;
            })
            .CombineLatest(Observable.Interval(TimeSpan.FromMilliseconds(2000)))
            .Select(x => x.Item1)
            .Where(x => x)
            .Where(_ => !IsIntegratorApproved)
            .SelectMany(async x => await ValidateBuilderCodeIsSigned())
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(x =>
            {
                // A stale approval result is kept out once the tier support has been withdrawn.
                if (IsAccountTierSupported)
                {
                    IsIntegratorApproved = x;
                }
                
                IsCheckingIntegratorApproval = false;
            })
            .Subscribe()
            .DisposeWith(_disposeAll);
        
        // Every keystroke in the key or the account index first resets KeyIndex to its
        // placeholder. That cascades through AreAccountDetailsResolved to reset the tier and
        // approval results. Throttle waits for a 200 ms pause, and Sample then passes at most the
        // latest value once per five-second window, so a lookup can lag typing by up to about five
        // seconds.
        this.WhenAnyValue(x => x.ApiKey, x => x.Passphrase)
            .Do(x => 
            {
                KeyIndex = _keyIndexDefaultText;
                IsApiKeyInvalid = false;
            })
            .Where(x => !string.IsNullOrEmpty(x.Property1) && !string.IsNullOrEmpty(x.Property2))
            .Throttle(TimeSpan.FromMilliseconds(200))
            .Sample(TimeSpan.FromSeconds(5))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(async x =>
            {
                await UpdateKeyIndex(); 
            })
            .DisposeWith(_disposeAll);
        
        // This works like the key index pipeline but only for the account index. It resets
        // L1Address and the account-index error before the delayed lookup.
        this.WhenAnyValue(x => x.Passphrase)
            .Do(x =>
            {
                L1Address = _l1AddressDefaultText;
                IsAccountIndexInvalid = false;
            })
            .Where(x => !string.IsNullOrEmpty(x))
            .Throttle(TimeSpan.FromMilliseconds(200))
            .Sample(TimeSpan.FromSeconds(5))
            .ObserveOn(RxApp.MainThreadScheduler)
            .Subscribe(async x => 
            {
                await UpdateL1Address();
            })
            .DisposeWith(_disposeAll);
    }
    
    /// <summary>
    /// Opens a fixed help page with the shell's default handler. A failure to start the process is
    /// only logged.
    /// </summary>
    [RelayCommand]
    public void ShowApproveIntegratorInfo()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://help.example/faqs/why-do-i-need-to-approve-the-app-as-an-integrator-on-lighter",
                UseShellExecute = true
            });
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error_UI(e, nameof(ShowApproveIntegratorInfo));
        }
    }
    
    [RelayCommand]
    private async Task ShowL1ToolTipInfo()
    {
        await ShowInfoMessage(L1ToolTipInfo);
    }
    
    [RelayCommand]
    private async Task ShowApiKeyIndexToolTipInfo()
    {
        await ShowInfoMessage(ApiKeyIndexToolTipInfo);
    }
    
    [RelayCommand]
    private async Task ShowAccountIndexToolTipInfo()
    {
        await ShowInfoMessage(AccountIndexToolTipInfo);
    }
    
    /// <summary>
    /// If no dialog service is available, the message is simply not shown and nothing is logged.
    /// </summary>
    private async Task ShowInfoMessage(string message)
    {
        try
        {
            var dialogService = _tryGetDialogService();
            if (dialogService != null)
            {
                await dialogService.ShowMessage("Api Key Information", message, "OK");
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(ShowInfoMessage));
        }
    }
    
    /// <summary>
    /// The three entries are checked in order, and the first empty one stops the command. It
    /// reports either in a dialog or, with no dialog service, as a logged warning.
    /// </summary>
    [RelayCommand]
    public async Task UpgradeAccountTier()
    {
        try
        {
            if (string.IsNullOrEmpty(ApiKey))
            {
                var dialogService = _tryGetDialogService();
                if (dialogService != null)
                {
                    await dialogService.ShowMessage("Failed to change account tier",  "Please enter api key.", "Ok");
                }
                else
                {
                    await GlobalServices.Logger.Warn("Failed to change account tier. Please enter api key.");
                }
                
                return;
            }
            
            if (string.IsNullOrEmpty(ApiSecret))
            {
                var dialogService = _tryGetDialogService();
                if (dialogService != null)
                {
                    await dialogService.ShowMessage("Failed to change account tier",  "Please enter api private key.", "Ok");
                }
                else
                {
                    await GlobalServices.Logger.Warn("Failed to change account tier. Please enter api private key.");
                }
                
               return;
            }
            
           if (string.IsNullOrEmpty(Passphrase))
           {
               var dialogService = _tryGetDialogService();
               if (dialogService != null)
               {
                   await dialogService.ShowMessage("Failed to change account tier",  "Please enter account index.", "Ok");
               }
               else
               {
                   await GlobalServices.Logger.Warn("Failed to change account tier. Please enter account index.");
               }
               
               return;
           }

           // The upgrade dialog gets the current entry values. It is disposed only after ShowAsync
           // returns.
           var upgradeAccountTierViewModel = new LighterUpgradeAccountViewModel(_apiKeyEntryHelper, ApiKey, ApiSecret, Passphrase, AccountName);
           await WindowDialogService.ShowAsync(
                   new WindowDialogConfig
                   {
                       Content = upgradeAccountTierViewModel,
                       InitialSize = new DialogSize(460, 500),
                       CancellationToken = upgradeAccountTierViewModel.CancellationToken
                   },
                   true);
           
           upgradeAccountTierViewModel.Dispose();
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(UpgradeAccountTier));
        }
    }
      
    [RelayCommand]
    public async Task ApproveIntegrator()
    {
        try
        {
           if (string.IsNullOrEmpty(ApiKey))
           {
               var dialogService = _tryGetDialogService();
               if (dialogService != null)
               {
                   await dialogService.ShowMessage("Failed to Approve Integrator",  "Failed to generate approve integrator url.\nPlease enter api key.", "Ok");
               }
               else
               {
                   await GlobalServices.Logger.Warn("Failed to generate approve integrator url. Please enter api key.");
               }
               
               return;
           }
           
           if (string.IsNullOrEmpty(ApiSecret))
           {
               var dialogService = _tryGetDialogService();
               if (dialogService != null)
               {
                   await dialogService.ShowMessage("Failed to Approve Integrator",  "Failed to generate approve integrator url.\nPlease enter api private key.", "Ok");
               }
               else
               {
                   await GlobalServices.Logger.Warn("Failed to generate approve integrator url. Please enter api private key.");
               }
               
               return;
           }
           
           if (string.IsNullOrEmpty(Passphrase))
           {
               var dialogService = _tryGetDialogService();
               if (dialogService != null)
               {
                   await dialogService.ShowMessage("Failed to Approve Integrator",  $"Failed to generate approve integrator url.\nPlease enter account index.", "Ok");
               }
               else
               {
                   await GlobalServices.Logger.Warn("Failed to generate approve integrator url. Please enter account index.");
               }
               
               return;
           }
           
           // A null URL is treated as bad key details. A URL that is returned is opened with the
           // shell's default handler.
           var url = await _apiKeyEntryHelper.GenerateSignBuilderCodeUrl(ExchangeName.Lighter, ApiKey, ApiSecret,  Passphrase);
           if (url is null)
           {
               var dialogService = _tryGetDialogService();
               if (dialogService != null)
               {
                   await dialogService.ShowMessage("Failed to Approve Integrator",  "Failed to generate approve integrator url.\nPlease ensure api key details are correct.", "Ok");
               }
               else
               {
                   await GlobalServices.Logger.Warn("Failed to generate approve integrator url. Please ensure api key details are correct.");
               }
               
               return;
           }

           Process.Start(new ProcessStartInfo
           {
               FileName = url,
               UseShellExecute = true
           });
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(ApproveIntegrator));
        }
    }
    
    /// <summary>
    /// Looks up the L1 address for the account index while holding the shared semaphore. The
    /// semaphore is released in finally even when the lookup throws.
    /// </summary>
    private async Task UpdateL1Address()
    {
        await _autoPopulateSemaphore.WaitAsync();

        try
        {
            // Skips the call when this account index was already checked and produced an address.
            if (Passphrase == _lastAccountIndexChecked && L1Address != _l1AddressDefaultText)
            {
                return;
            }
            
            _lastAccountIndexChecked = Passphrase;
            // "" leaves the placeholder without an error, while "abc" leaves the placeholder and
            // sets IsAccountIndexInvalid. No remote call is made in either case.
            if (string.IsNullOrEmpty(Passphrase) || !long.TryParse(Passphrase, out _))
            {
                L1Address = _l1AddressDefaultText;
                IsAccountIndexInvalid = !string.IsNullOrEmpty(Passphrase);
                return;
            }
            
            // A null result marks the index invalid and restores the placeholder, so the state
            // stays at InvalidAccountDetails.
            var l1Address = await _apiKeyEntryHelper.TryGetLighterL1Address(Passphrase);
            IsAccountIndexInvalid = l1Address is null;
            L1Address = l1Address ?? _l1AddressDefaultText;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(UpdateL1Address));
        }
        finally
        {
            _autoPopulateSemaphore.Release();
        }
    }

    /// <summary>
    /// Looks up the key index for the account index and key pair, under the same semaphore as
    /// UpdateL1Address.
    /// </summary>
    private async Task UpdateKeyIndex()
    { 
        await _autoPopulateSemaphore.WaitAsync();

        try
        {
            // Skips the call only when the key and account index both match the last checks and a
            // key index is already shown.
            if (Passphrase == _lastAccountIndexChecked && ApiKey == _lastAPIKeyChecked && KeyIndex != _keyIndexDefaultText)
            {
                return;
            }
            
            _lastAPIKeyChecked = ApiKey;
            // An unusable input only restores the placeholder. IsApiKeyInvalid is left as the
            // pipeline reset it.
            if (string.IsNullOrEmpty(Passphrase) || !long.TryParse(Passphrase, out _) || string.IsNullOrEmpty(ApiKey))
            {
                KeyIndex = _keyIndexDefaultText;
                return;
            }
            
            // Inputs are copied before the await so they can be compared afterwards.
            var accountIndex = Passphrase;
            var apiKey = ApiKey;
            var keyIndex = await _apiKeyEntryHelper.TryGetLighterKeyIndex(accountIndex, apiKey);
            // A result for inputs that changed during the lookup is dropped.
            if (accountIndex != Passphrase || apiKey != ApiKey)
            {
                return;
            }
            
            // A null result flags the key as invalid and keeps the placeholder.
            IsApiKeyInvalid = keyIndex is null;
            KeyIndex = keyIndex ?? _keyIndexDefaultText;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error_UI(e, nameof(UpdateKeyIndex));
        }
        finally
        {
            _autoPopulateSemaphore.Release();   
        }
    }
    
    /// <summary>
    /// Returns the approval result for the polling pipeline. Every failure, whether a missing
    /// entry, a null answer or an exception, becomes false, so the next tick simply retries.
    /// </summary>
    private async Task<bool> ValidateBuilderCodeIsSigned()
    {
        try
        {
            if (!RequiresSignedBuilderCode)
            {
                return true;
            }
            
            if (string.IsNullOrEmpty(Passphrase))
            {
                return false;   
            }
            
            // A null answer from the helper counts as not signed.
            return await _apiKeyEntryHelper.HasSignedIxnorenBuilderCode(_exchangeSite, ExchangeName.Lighter, Passphrase) ?? false;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(ValidateBuilderCodeIsSigned));
            return false;
        }
    }
    
    /// <summary>
    /// Every entry must be filled before the remote check. A null answer or an exception yields
    /// false, which keeps the two-second polling going.
    /// </summary>
    private async Task<bool> ValidateAccountTierIsSupported()
    {
        try
        {
             if (string.IsNullOrEmpty(ApiKey) || string.IsNullOrEmpty(ApiSecret) || string.IsNullOrEmpty(Passphrase))
             {
                return false;   
             }
             
             return await _apiKeyEntryHelper.IsLighterAccountTierSupported(ApiKey, ApiSecret, Passphrase) ?? false;
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(ValidateAccountTierIsSupported));
            return false;
        }
    }
    
    /// <summary>
    /// The base update runs first; the signing requirement is then recomputed from whatever
    /// _exchangeSite holds afterwards.
    /// </summary>
    public override void UpdateExchangeDetailObservables(bool supportsTestNet, bool usesPublicKey, string publicKeyWatermark, bool usesPrivateKey, string privateKeyWatermark, bool usesThirdEntry, string thirdEntryWatermark, ExchangeSite exchangeSite)
    {
        base.UpdateExchangeDetailObservables(supportsTestNet, usesPublicKey, publicKeyWatermark, usesPrivateKey, privateKeyWatermark, usesThirdEntry, thirdEntryWatermark, exchangeSite);
        
        RequiresSignedBuilderCode = _exchangeSite == ExchangeSite.Api;
        
        // Every derived value goes back to its start value. Because both placeholders are
        // restored, neither update method can take its early return on the refresh below.
        KeyIndex = _keyIndexDefaultText;
        L1Address = _l1AddressDefaultText;
        IsApiKeyInvalid = false;
        IsAccountIndexInvalid = false;
        IsAccountTierSupported = false;
        IsCheckingAccountTier = false;
        IsIntegratorApproved = false;
        IsCheckingIntegratorApproval = false;

        // ReSharper disable once AsyncVoidLambda
        RxApp.MainThreadScheduler.Schedule(async () =>
        {
            try
            {
                await UpdateKeyIndex();
                await UpdateL1Address();
            }
            catch (Exception e)
            {
                await GlobalServices.Logger.Error_UI(e, nameof(UpdateExchangeDetailObservables));
            }
        });
    }
    
    /// <summary>
    /// Disposing the subscriptions first stops both two-second polls and the pending lookups before
    /// the base class is disposed.
    /// </summary>
    public override void Dispose()
    {
        _disposeAll.Dispose();
        base.Dispose();
    }
}
