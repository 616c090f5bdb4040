/*
 * Shows or hides a storage-capacity warning based on the system monitor's snapshots.
 * SubscribeToServiceEvents first applies the current snapshot and then subscribes, so the banner
 * is correct before any update arrives, and every later snapshot takes the same UpdateFromSnapshot
 * path. The banner state is rebuilt from scratch each time and written to the bound properties on
 * the main thread.
 */
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Models.Enums;
using ReactiveUI;
using System.Reactive.Concurrency;

namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;

public partial class StorageCapacityBannerViewModel : BannerItemBaseViewModel
{
    private readonly INanny<SystemPerformanceSnapshot, NannyStatus> _systemNanny;

    [ObservableProperty] string mainText = string.Empty;
    [ObservableProperty] string subText = string.Empty;

    public StorageCapacityBannerViewModel(INanny<SystemPerformanceSnapshot, NannyStatus> systemNanny)
    {
        _systemNanny = systemNanny;
        ShowCloseButton = false;
    }

    protected override void SubscribeToServiceEvents()
    {
        UpdateFromSnapshot(_systemNanny.Snapshot);
        _systemNanny.SubscribeToDataUpdated(SWSubscribeType.LastWinsNonAwaited, OnDataUpdated);
    }

    private Task OnDataUpdated(SystemPerformanceSnapshot snapshot)
    {
        UpdateFromSnapshot(snapshot);
        return Task.CompletedTask;
    }

    private void UpdateFromSnapshot(SystemPerformanceSnapshot snapshot)
    {
        // Status and metric are read under the same key; the banner can appear only if both exist
        // and the metric is non-null.
        var hasStatus = snapshot.Statuses.TryGetValue("Storage (a): Available capacity in Gb on disk running Ixnoren", out var status);
        var hasValue = snapshot.Metrics.TryGetValue("Storage (a): Available capacity in Gb on disk running Ixnoren", out var value);

        var mainText = string.Empty;
        var subText = string.Empty;
        var priority = BannerPriority.None;
        var isVisible = false;

        if (hasStatus && hasValue && value is not null)
        {
            // One decimal in invariant culture, e.g. 3.46 becomes "3.5" whatever the user's
            // locale.
            var capacityGbText = value.Value.ToString("0.0", global::System.Globalization.CultureInfo.InvariantCulture);

            // Any status other than Warning or AccessDenied keeps the defaults, which hide the
            // banner.
            switch (status)
            {
                case NannyStatusLevel.Warning:
                    mainText = "Storage space is running low.";
                    subText = "Only " + capacityGbText + " GB is available. Free up space so Ixnoren can continue saving data.";
                    priority = BannerPriority.Error_3;
                    isVisible = true;
                    break;
                case NannyStatusLevel.AccessDenied:
                    // A capacity of zero or below switches to the drive-full wording, which shows
                    // no number.
                    mainText = value.Value <= 0 ? "The drive running Ixnoren is full." : "Storage space is critically low.";
                    subText = value.Value <= 0 ? "Ixnoren may be unable to save algo history, settings, and logs." : "Only " + capacityGbText + " GB is available. Ixnoren may be unable to save algo history, settings, and logs.";
                    priority = BannerPriority.Error_4;
                    isVisible = true;
                    break;
            }
        }

        // Scheduled on every update without comparing to the current state, so an unchanged
        // snapshot rewrites the same values.
        RxApp
            .MainThreadScheduler
            .Schedule(() =>
            {
                MainText = mainText;
                SubText = subText;
                Priority = priority;
                IsVisible = isVisible;
            });
    }
}
