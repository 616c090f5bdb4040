/*
 * Shows a banner when an app update is available. The constructor picks a period in seconds from
 * the build configuration and polls the updater at that interval. Whenever the banner is hidden,
 * it snoozes the banner for one period. It handles updater state changes on the main-thread
 * scheduler. AppUpdaterStateChange decides whether to hide the banner, ignore the change, or show
 * it with a priority, version, progress and close button. The command opens the check-for-updates
 * dialog.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NuGet.Versioning;
using ReactiveUI;
using MITEVEX.Core.Utilities;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models;
using MITEVEX.Models.Interfaces;
using MITEVEX.Models.Interfaces.Algos.Execution;
using MITEVEX.Models.UtilitiesModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.Help;
using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;

public partial class UpdateAvailableBannerViewModel : BannerItemBaseViewModel
{
    private readonly IAppUpdater _appUpdater;
    private readonly IExecutionAlgoManager _algoManager;
    /// <summary>
    /// One period in seconds, used both as the polling interval and as the snooze length after the
    /// banner is hidden.
    /// </summary>
    private readonly int _timeout;

    private SemanticVersion? _lastNotifiedVersion = null;
    /// <summary>
    /// DateTime.MinValue means no snooze is active, so the first update found is shown at once.
    /// </summary>
    private DateTime _notifyAgainTimeUtc = DateTime.MinValue;

    [ObservableProperty]
    public partial int UpdateProgressPercentage { get; private set; }

    [ObservableProperty]
    public partial bool IsDownloading { get; private set; }
    [ObservableProperty]
    public partial string? AvailableVersion { get; private set; }

    public UpdateAvailableBannerViewModel(IAppUpdater appUpdater, IExecutionAlgoManager algoManager)
    {
        _timeout = BuildConfigStatics.SelectedBuildConfiguration switch
        {
            BuildConfiguration.DebugWWWin => 10,
            BuildConfiguration.DebugLinux => 15,
            _ => 600,
        };

        _appUpdater = appUpdater;
        _algoManager = algoManager;

        // Interval first fires one full period after construction, so no check runs at startup.
        Observable.Interval(TimeSpan.FromSeconds(_timeout))
            .Select(async x =>
            {
                await _appUpdater.CheckForUpdatesAsync();
                return x;
            }).Subscribe();

        // Each time IsVisible turns false, the deadline moves to now plus one period. With the 600
        // s setting, hiding at time T suppresses the same version until T+600 s.
        this.WhenAnyValue(x => x.IsVisible)
            .Do(_ => 
            {
                if (!IsVisible)
                    _notifyAgainTimeUtc = DateTime.UtcNow.AddSeconds(_timeout);
            })
            .Subscribe();

        _appUpdater.AppUpdaterState
            .ObserveOn(RxApp.MainThreadScheduler)
            .Do(AppUpdaterStateChange)
            .Subscribe();
    }
    private void AppUpdaterStateChange(AppUpdaterState obj)
    {
        // no need to process any intermediary updates just keep original informing user that update is available
        if (obj.State == AppUpdaterStateEnum.Updated)
            return;

        // handle cases when user dismissed the which means close the banner. we respect it until given time expires 
        if (IsVisible == true && obj.UpdateInfo == null 
            && obj.State == AppUpdaterStateEnum.UnDefined)
        {
            RxApp.MainThreadScheduler.Schedule(() => IsVisible = false);
            return;
        }

        // block showing the banner again if it was notified and _notifyAgainTimeUtc is not yet in the past
        if (obj.MeetsMinimumVersion != false &&
            _lastNotifiedVersion == obj.UpdateInfo?.TargetFullRelease.Version.ToNuGetVersion()
            && DateTime.UtcNow < _notifyAgainTimeUtc)
            return;

        // checked for updates does not found updates
        if (obj.UpdateInfo == null)
            return;

        // Stored so that later notices for the same version are suppressed until the snooze ends.
        // When MeetsMinimumVersion is false, a notice is never suppressed.
        _lastNotifiedVersion = obj.UpdateInfo?.TargetFullRelease.Version.ToNuGetVersion();

        RxApp.MainThreadScheduler.Schedule(() =>
        {
            IsDownloading = obj.State == AppUpdaterStateEnum.Downloading;
            // Only a failed minimum-version check gives Critical. Both true and null give
            // Important.
            Priority = obj.MeetsMinimumVersion switch
            {
                false => MITEVEX.Models.Enums.BannerPriority.Critical,
                true => MITEVEX.Models.Enums.BannerPriority.Important,
                null => MITEVEX.Models.Enums.BannerPriority.Important,
            };

            AvailableVersion = obj.UpdateInfo!.TargetFullRelease.Version.ToString();
            IsVisible = true;
            // The close button needs MeetsMinimumVersion to be exactly true, so a null or false
            // result keeps the banner from being dismissed. The button is also hidden while
            // downloading.
            ShowCloseButton = obj.MeetsMinimumVersion == true && obj.State != AppUpdaterStateEnum.Downloading;

            // A null download progress shows as 0.
            UpdateProgressPercentage = obj.DownloadProgress ?? 0; 
        });
    }
    
    [RelayCommand]
    async Task ShowUpdateWindow()
    {
        try
        {
            var checkForUpdates = new CheckForUpdatesViewModel(_appUpdater, _algoManager);

            await MITEVEX.ViewModels.Services.DesktopServices.WindowDialogService.ShowDoWorkDialog(string.Empty, checkForUpdates, new DialogSize(875, 550));
            // The dialog's view model is disposed after the dialog task completes. Exceptions are
            // logged through Error_UI instead of leaving the command.
            checkForUpdates.Dispose();
        }
        catch (Exception ex) { await GlobalServices.Logger.Error_UI(ex, nameof(ShowUpdateWindow)); }
    }
}
