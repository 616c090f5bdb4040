/*
 * Avalonia user control whose constructor just loads its XAML-defined content.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views;

public partial class DevToolsToastTesterView : UserControl
{
    public DevToolsToastTesterView()
    {
        InitializeComponent();
    }
}
