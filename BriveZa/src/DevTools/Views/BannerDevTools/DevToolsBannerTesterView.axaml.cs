/*
 * Avalonia user control code-behind whose constructor only loads its markup-declared layout.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.BannerDevTools;

public partial class DevToolsBannerTesterView : UserControl
{
    public DevToolsBannerTesterView()
    {
        InitializeComponent();
    }
}
