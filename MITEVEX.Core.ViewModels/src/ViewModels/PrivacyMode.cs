/*
 * Keeps a process-wide privacy flag and publishes each change to subscribers, and the replay
 * subject gives late subscribers the last published value.
 */
using System.Reactive.Subjects;

namespace MITEVEX.Core.ViewModels.ViewModels;

public static class PrivacyMode
{
    public static IObservable<bool> OnPrivacyModeChanged => PrivacyModeSubject;
    private static readonly ISubject<bool> PrivacyModeSubject = new ReplaySubject<bool>(1);

    private static bool enabled;
    public static bool PrivacyModeEnabled
    {
        get => enabled;
        set
        {
            // Assigning the current value is ignored, so subscribers see only real changes. Until
            // the first change nothing is replayed, because the initial false is never published.
            if (enabled != value)
            {
                enabled = value;
                PrivacyModeSubject.OnNext(enabled);
            }
        }
    }
}
