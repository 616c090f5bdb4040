/*
 * Holds open and pinned flags for a panel that wraps a FeedbackViewModel, and exposes two commands
 * that flip them. Each command body logs and swallows any exception, so a handler that throws on
 * the second assignment leaves the first flag already changed.
 */
using System;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Utilities;
using MITEVEX.ViewModels.ViewModels.Feedback;

namespace MITEVEX.ViewModels.ViewModels;

public partial class FeedbackPanelViewModel : ViewModelBase
{
    /// <summary>
    /// The toolkit generates the backing field and change notification for this property; assigning
    /// the value it already holds raises no notification.
    /// </summary>
    [ObservableProperty] public partial bool IsOpen { get; set; }

    [ObservableProperty] public partial bool IsPinned { get; set; }

    public FeedbackPanelViewModel(FeedbackViewModel feedback)
    {
        Feedback = feedback;

        // Unpinning closes the panel before IsPinned changes. Pinning sets IsPinned only and does
        // not open the panel.
        TogglePinnedCommand = ReactiveCommand.Create(() =>
        {
            try
            {
                var setPinnedTo = !IsPinned;
                if (!setPinnedTo)
                {
                    IsOpen = false;
                }

                IsPinned = setPinnedTo;
            }
            catch (Exception e)
            {
                // Both commands log under the same ".ctor" tag, so a log entry does not show which
                // command failed.
                MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, ".ctor");
            }
        });

        // Closing always clears the pin. Opening leaves IsPinned unchanged.
        ToggleOpenCommand = ReactiveCommand.Create(() =>
        {
            try
            {
                IsOpen = !IsOpen;
                if (!IsOpen)
                {
                    IsPinned = false;
                }
            }
            catch (Exception e)
            {
                MITEVEX.Utilities.GlobalServices.Logger.Error_UI(e, ".ctor");
            }
        });
    }

    /// <summary>
    /// Set once in the constructor and never replaced.
    /// </summary>
    public FeedbackViewModel Feedback { get; }

    public ICommand TogglePinnedCommand { get; }

    public ICommand ToggleOpenCommand { get; }
}
