/*
 * Avalonia user control with no logic beyond loading its XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.AlreadyRunning;

public partial class AlreadyRunningView : UserControl
{
    public AlreadyRunningView()
    {
        this.InitializeComponent(loadXaml: true);
    }
}
