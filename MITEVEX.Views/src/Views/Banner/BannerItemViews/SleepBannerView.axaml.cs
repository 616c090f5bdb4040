/*
 * Banner user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner.BannerItemViews ;

public partial class SleepBannerView : UserControl {
	public SleepBannerView() {
		InitializeComponent();
	}
}
