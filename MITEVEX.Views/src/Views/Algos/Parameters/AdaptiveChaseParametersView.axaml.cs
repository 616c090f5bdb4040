/*
 * Avalonia user control whose code-behind only loads its XAML-defined layout and adds no logic of
 * its own.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Models.EngineModels;
using MITEVEX.Views.Behaviors;
using VirtualGrid.Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos.Parameters;

public partial class AdaptiveChaseParametersView : UserControl
{
    public AdaptiveChaseParametersView()
    {
        // Builds the controls declared in the paired XAML; named elements are not available before
        // this call.
        InitializeComponent();
    }
}
