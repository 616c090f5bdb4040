/*
 * Avalonia user control whose layout comes entirely from its markup.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class BybitRateLimitExerciserView : UserControl
{
    public BybitRateLimitExerciserView()
    {
        // Loads the controls declared in the paired axaml file.
        InitializeComponent();
    }
}
