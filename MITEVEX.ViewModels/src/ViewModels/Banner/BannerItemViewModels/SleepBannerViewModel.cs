/*
 * Shows a top-priority warning banner when the sleep helper reports that the computer woke up, and
 * offers a dialog explaining what happened.
 */
using MITEVEX.Models.Interfaces;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.ViewModels.Services;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Models.Enums;
using MITEVEX.Utilities;
using ReactiveUI;
using System.Reactive.Concurrency;

namespace MITEVEX.ViewModels.ViewModels.Banner.BannerItemViewModels;

public partial class SleepBannerViewModel : BannerItemBaseViewModel
{
    public SleepBannerViewModel(ISleepHelper sleepHelper)
    {
        sleepHelper.ComputerWokeUpAfterSleep += SleepHelper_ComputerWokeUpAfterSleep;

        // Priority is fixed here; waking only changes visibility.
        Priority = BannerPriority.Warning_4;
    }

    private void SleepHelper_ComputerWokeUpAfterSleep(object? sender, EventArgs e)
    {
        // Visibility is set through the main scheduler rather than on whatever thread raises the
        // wake event.
        RxApp.MainThreadScheduler.Schedule(() =>
        {
            IsVisible = true;
        });
    }

    [RelayCommand]
    async Task ShowSleepInfo()
    {
        try
        {
            var text = "Your computer went to sleep. Ixnoren stopped your algos and reloaded your accounts for safety.";
            // Each pair of newlines leaves a blank line between paragraphs of the dialog text.
            text += Environment.NewLine;
            text += Environment.NewLine;
            text += "Algos cannot run while the computer is asleep.";
            text += Environment.NewLine;
            text += Environment.NewLine;
            text += "We recommend adjusting your computer settings to prevent sleeping.";

            await DesktopServices
                .WindowDialogService
                .ShowDialog("Computer Sleep Detected", text, "OK");
        }
        catch (Exception ex)
        {
            // Errors from showing the dialog are logged rather than thrown from the command.
            await GlobalServices.Logger.Error_UI(ex, nameof(ShowSleepInfo));
        }
    }
}
