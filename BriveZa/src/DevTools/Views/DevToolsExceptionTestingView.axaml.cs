/*
 * Avalonia user control code-behind whose constructor only loads its XAML layout.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views;

public partial class DevToolsExceptionTestingView : UserControl
{
    public DevToolsExceptionTestingView()
    {
        InitializeComponent();
    }
}
