/*
 * Avalonia user control whose visible content comes from its markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner.BannerItemViews;

public partial class RateLimitBannerView : UserControl
{
    public RateLimitBannerView()
    {
        // Builds the markup-defined content so the control can be shown.
        InitializeComponent();
    }
}
