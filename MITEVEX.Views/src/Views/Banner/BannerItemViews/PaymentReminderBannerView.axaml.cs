/*
 * Code-behind for a banner user control that builds its content from the paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Banner.BannerItemViews;

public partial class PaymentReminderBannerView : UserControl
{
    public PaymentReminderBannerView()
    {
        // Must run in the constructor so the XAML-defined children exist before the control is
        // shown.
        InitializeComponent();


    }
}
