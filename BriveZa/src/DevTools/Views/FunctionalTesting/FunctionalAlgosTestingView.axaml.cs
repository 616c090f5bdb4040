/*
 * Avalonia user control; its constructor loads the paired .axaml layout.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.FunctionalTesting;

public partial class FunctionalAlgosTestingView : UserControl
{
    public FunctionalAlgosTestingView()
    {
        InitializeComponent();
    }
}
