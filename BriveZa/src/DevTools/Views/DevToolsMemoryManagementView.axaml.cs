/*
 * Avalonia user control whose code-behind only loads its XAML layout.
 */
namespace BriveZa.DevTools.Views;

public partial class DevToolsMemoryManagementView : Avalonia.Controls.UserControl
{
    public DevToolsMemoryManagementView()
    {
        // Builds the controls declared in the XAML.
        InitializeComponent();
    }
}
