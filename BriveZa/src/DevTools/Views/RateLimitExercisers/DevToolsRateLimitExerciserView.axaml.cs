/*
 * Code-behind whose constructor only loads the control's XAML layout; nothing else.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class DevToolsRateLimitExerciserView : UserControl
{
    public DevToolsRateLimitExerciserView()
    {
        InitializeComponent();
    }
}
