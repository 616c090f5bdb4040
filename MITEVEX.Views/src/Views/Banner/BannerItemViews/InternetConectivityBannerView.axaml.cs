/*
 * Code-behind for another Avalonia banner control that only loads its XAML layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner.BannerItemViews;

public partial class InternetConectivityBannerView : UserControl
{
    
    public InternetConectivityBannerView()
    {
        // Without this call, the control would render empty.
        InitializeComponent();
    }
}
