/*
 * Avalonia user control code-behind whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class BinanceRateLimitExerciserView : UserControl

{
    public BinanceRateLimitExerciserView()
    {
        // Builds this control's visual tree from its paired AXAML markup.
        InitializeComponent();
    }
}
