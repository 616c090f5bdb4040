/*
 * Shows a banner that follows the internet connection state. The constructor subscribes to the
 * online monitor. Each status change is mapped to texts, a priority and a visibility. The
 * Undefined status leaves the banner as it is, and unrecognised values are logged and ignored. The
 * chosen values are applied together on the main thread scheduler.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Models.Enums;
using MITEVEX.Utilities;
using System.Reactive.Concurrency;
using static MITEVEX.Utilities.GlobalServices;


namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels
{
    using Models = MITEVEX.Models;
    public partial class InternetConectivityBannerViewModel : BannerItemBaseViewModel
    {
        [ObservableProperty] public partial string MainText { get; private set; } = string.Empty;
        [ObservableProperty] public partial string SubText { get; private set; } = string.Empty;

        public InternetConectivityBannerViewModel(OnlineMonitor onlineMonitor) : base()
        {
            onlineMonitor.SubscribeToOnlineStatusChanged(Models.EngineModels.SWSubscribeType.UI, OnOnlineStatusChanged);
            // The banner hides itself once the connection is back, so the user cannot dismiss it.
            ShowCloseButton = false;
        }

        private async Task OnOnlineStatusChanged(OnlineMonitorEventArgs onlineMonitorEventArgs)
        {
            string mainText;
            string subText;
            BannerPriority priority;
            // Only the two lost-connection cases set this to true, so an Online status hides the
            // banner and clears its texts.
            bool isVisible = false;

            switch(onlineMonitorEventArgs.Status)
            {  
                case Models.UtilitiesModels.OnlineStatus.Online:
                    mainText = string.Empty;
                    subText = string.Empty;
                    priority = BannerPriority.Low;
                    break;
                case Models.UtilitiesModels.OnlineStatus.LostIntermittently:
                    mainText = "Ixnoren is encountering an unstable connection.";
                    subText = "Please see whether you can stabalise your internet connection.";
                    priority = BannerPriority.Medium;
                    isVisible = true;
                    break;
                case Models.UtilitiesModels.OnlineStatus.LostCompletely:
                    mainText = "Ixnoren appears to be offline.";
                    subText = "Please see whether you can restore your internet connection.";
                    priority = BannerPriority.High;
                    isVisible = true;
                    break;
                case Models.UtilitiesModels.OnlineStatus.Undefined:
                    // Returning here keeps whatever texts, priority and visibility the banner
                    // already shows.
                    return;
                default:
                    await Logger.Warn("Unexpected internet status " + onlineMonitorEventArgs.Status.ToString() + " in InternetConectivityBannerViewModel.");
                    return;
            }

            // The values are worked out in locals first and then all four properties are set
            // inside one main-thread callback, so bound views are updated on the UI thread.
            Scheduler.Schedule(RxApp.MainThreadScheduler, () =>
            {
                MainText = mainText;
                SubText = subText;
                Priority = priority;
                IsVisible = isVisible;
            });
        } 
    }
}
