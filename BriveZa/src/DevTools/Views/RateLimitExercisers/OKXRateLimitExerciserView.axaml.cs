/*
 * Avalonia user control whose constructor builds its content through InitializeComponent.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BriveZa.DevTools.Views.RateLimitExercisers;

public partial class OKXRateLimitExerciserView : UserControl {
    public OKXRateLimitExerciserView() {
        // Runs at construction so the markup-declared children exist before the control is shown.
        this.InitializeComponent();
    }
}
