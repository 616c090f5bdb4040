/*
 * Avalonia user control whose constructor only builds the layout declared in its paired markup
 * file.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class DeribitRateLimitExerciserView : UserControl
{
    public DeribitRateLimitExerciserView()
    {
        InitializeComponent();
    }
}
