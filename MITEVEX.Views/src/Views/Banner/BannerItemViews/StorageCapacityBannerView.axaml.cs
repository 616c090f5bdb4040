/*
 * User control whose constructor just loads its XAML layout via InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner.BannerItemViews ;

public partial class StorageCapacityBannerView : UserControl {
	public StorageCapacityBannerView() {
		InitializeComponent();
	}
}
