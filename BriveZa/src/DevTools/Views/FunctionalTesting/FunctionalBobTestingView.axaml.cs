/*
 * Avalonia user control with no logic beyond loading its .axaml markup.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.FunctionalTesting;

public partial class FunctionalBobTestingView : UserControl
{
    public FunctionalBobTestingView()
    {
        InitializeComponent();
    }
}
