using Avalonia.Controls;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

/// <summary>
/// A view for the UPbit Rate Limit Exerciser, showing how many requests would be useful to perform in bursts before being
/// rate limited.
/// </summary>
public partial class UPbitRateLimitExerciserView : UserControl
{
    public UPbitRateLimitExerciserView()
    {
        // Loads the XAML, whose compiled bindings expect an UPbitRateLimitExerciserViewModel
        // DataContext.
        InitializeComponent();
    }
}
