/*
 * Code-behind for an Avalonia user control whose constructor only builds the control from its
 * markup.
 */
using CommunityToolkit.Mvvm.Input;
using Avalonia.Controls;
using BriveZa.DevTools.ViewModels.RateLimitExercisers;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class CoinbaseRateLimitExerciserView : UserControl
{
    public CoinbaseRateLimitExerciserView()
    {
        // Loads the control tree from the markup, so it must run before any child control is used.
        InitializeComponent();
    }
}
