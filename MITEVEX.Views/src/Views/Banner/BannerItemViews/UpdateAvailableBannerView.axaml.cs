/*
 * Avalonia user control whose visual content comes from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Banner.BannerItemViews;

public partial class UpdateAvailableBannerView : UserControl
{
  public UpdateAvailableBannerView()
  {
    // Builds the markup-defined children; without it the control stays empty.
    this.InitializeComponent();
  }
}
