/*
 * Avalonia user control that only loads its markup layout when constructed.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class BitGetRateLimitExerciserView : UserControl
{
    public BitGetRateLimitExerciserView()
    {
        InitializeComponent();
    }
}
