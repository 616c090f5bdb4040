/*
 * Avalonia user control whose constructor just builds the visual tree declared in its markup.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.BannerDevTools;

public partial class TestBannerView : UserControl
{
    public TestBannerView()
    {
        InitializeComponent();
    }
}
