/*
 * Drives the update dialog: the constructor subscribes to the updater's state stream and then
 * starts an update check. Each state pushed through the stream is turned, on the UI main-thread
 * scheduler, into version text, flags, progress and button captions. The yes command starts the
 * update at once when no session algos are running, or when no algo manager was supplied;
 * otherwise it asks the user to confirm first. Dispose ends the state subscription.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Core.ViewModels.ViewModels.Dialogs;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;

namespace MITEVEX.ViewModels.ViewModels.Help;

public partial class CheckForUpdatesViewModel : ViewModelBase, IDoWorkDialogContent
{
    private const string _releaseNotesLight = "https://www.tradedesk.example/app/release-modal-light";
    private const string _releaseNotesDark = "https://www.tradedesk.example/app/release-modal-dark";
    private readonly IAppUpdater _appUpdater;
    private readonly IExecutionAlgoManager _executionAlgoManager;
    private readonly IDisposable _progressSubscription;

    [ObservableProperty] 
    private bool _canProceed;

    [ObservableProperty]
    private bool _downloading;
    
    [ObservableProperty]
    private bool _checkingForUpdates;
    
    [ObservableProperty]
    private bool _updateAvailable;
    
    [ObservableProperty]
    private string _currentVersion = "-";
    
    [ObservableProperty]
    private string _latestVersion = "-";
    
    [ObservableProperty]
    private int _updateProgressPercentage;
    
    [ObservableProperty]
    private string _releaseNotesUrl = string.Empty;
    
    [ObservableProperty] 
    private string _titleText = "Up to Date";
    
    [ObservableProperty]
    private string _yesText = "Update Now";
    
    [ObservableProperty]
    private string _cancelText = "Cancel";

    public CheckForUpdatesViewModel(IAppUpdater appUpdater, 
        IExecutionAlgoManager? executionAlgoManager = null)
    {
        _appUpdater = appUpdater;
        _executionAlgoManager = executionAlgoManager;
        // Subscribing before the check starts lets the check's own state changes reach
        // UpdateObservables; Do with an empty Subscribe runs the handler once for each state.
        _progressSubscription = _appUpdater.AppUpdaterState
            .Do(UpdateObservables).Subscribe();

        // The release notes page is picked once, from the theme in effect at construction.
        ReleaseNotesUrl = DesktopServices.UISettingsService.GetUISettingsClone().DarkTheme
            ? _releaseNotesDark
            : _releaseNotesLight;

        Init();
    }

    private async Task Init()
    {
        await _appUpdater.CheckForUpdatesAsync();
    }

    /// <summary>
    /// Reads the current version on the calling thread, then applies every property change in one
    /// action on the main-thread scheduler, so bound UI is only touched from the UI thread. If
    /// reading the version throws, the error is logged and no property changes for that state.
    /// </summary>
    private void UpdateObservables(AppUpdaterState state)
    {
        string currentVersionString;
        try
        {
            currentVersionString = _appUpdater.GetCurrentVersionString();
        }
        catch (Exception e)
        {
            GlobalServices.Logger.Error(e, nameof(UpdateObservables));
            ReactiveUI.RxApp.MainThreadScheduler.Schedule(() =>
            {
            });
            return;
        }
        
        ReactiveUI.RxApp.MainThreadScheduler.Schedule(() =>
        {
            CurrentVersion = currentVersionString;
            UpdateAvailable = state.UpdateInfo != null;
            CheckingForUpdates = state.State == AppUpdaterStateEnum.CheckingForUpdate;
            Downloading = state.State == AppUpdaterStateEnum.Downloading;
            // A null progress, such as while checking, shows as 0.
            UpdateProgressPercentage = state.DownloadProgress ?? 0;
            // Proceeding is allowed only when idle: it is false while checking or downloading.
            CanProceed = !CheckingForUpdates && !Downloading;

            // Title priority is checking, then downloading, then update available, then up to
            // date. For example, a Downloading state that also carries UpdateInfo shows
            // "Downloading Update".
            if (CheckingForUpdates)
            {
                TitleText = "Checking for Update";
            }
            else if (Downloading)
            {
                TitleText = "Downloading Update";
            }
            else if (UpdateAvailable)
            {
                TitleText = "Update Available";
            }
            else
            {
                TitleText = "Up to Date";
            }

            if (UpdateAvailable)
            {
                // Falls back to "-" when the update info has no target version.
                LatestVersion = state.UpdateInfo?.TargetFullRelease.Version?.ToFullString() ?? "-";
                YesText = "Update Now";
                CancelText = "Maybe Later";
            }
            else
            {
                // With no update, the latest version equals the current one and the yes caption is
                // blanked.
                LatestVersion = currentVersionString;
                YesText = string.Empty;
                CancelText = "Cancel";
            }
        });
    }
    
    /// <summary>
    /// Returns DialogResult.None whether the update ran, was declined or threw; exceptions are
    /// logged, not rethrown.
    /// </summary>
    [RelayCommand]
    public async Task<DialogResult> DoYesWork()
    {
        try
        {
            // A null manager counts as no running algos, so the update starts without prompting;
            // otherwise every session algo must report Completed.
            if ((_executionAlgoManager?.GetSessionAlgos().All(x => x.Completed()) ?? true))
            {
                await _appUpdater.Update(null);
                return DialogResult.None;
            }    

            // Asks for confirmation; any answer other than Yes leaves the update unstarted.
            var result = await DialogServiceExtensions.ShowDialog(DesktopServices.WindowDialogService,
                string.Empty, "You have running algos. Performing an update will stop them. Do you want to continue?",
                "Yes", "No");
        
            if (result == DialogResult.Yes)
            {
                await _appUpdater.Update(null);
            }
        }
        catch (Exception e)
        {
            await GlobalServices.Logger.Error(e, nameof(DoYesWork));
        }

        return DialogResult.None;
    }

    public void Dispose()
    {
        _progressSubscription.Dispose();
    }
}
