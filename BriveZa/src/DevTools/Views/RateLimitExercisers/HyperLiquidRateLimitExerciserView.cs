/*
 * Avalonia user control that builds its visual tree from its markup on construction.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class HyperLiquidRateLimitExerciserView : UserControl
{
    public HyperLiquidRateLimitExerciserView()
    {
        this.InitializeComponent();
    }
}
