/*
 * Avalonia user control whose markup is loaded from its paired .axaml file.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.FunctionalTesting;

public partial class DevToolsFunctionalTestingMainView : UserControl
{
    public DevToolsFunctionalTestingMainView()
    {
        InitializeComponent();
    }
}
