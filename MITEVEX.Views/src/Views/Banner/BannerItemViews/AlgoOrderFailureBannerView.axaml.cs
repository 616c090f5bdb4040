/*
 * Code-behind for an Avalonia banner control that only loads its XAML layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Banner.BannerItemViews;

public partial class AlgoOrderFailureBannerView : UserControl
{

    public AlgoOrderFailureBannerView()
    {
        // Without this call, the markup is never loaded.
        InitializeComponent();
    }
}
