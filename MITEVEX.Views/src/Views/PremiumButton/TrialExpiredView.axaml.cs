/*
 * Avalonia user control with no behaviour beyond building its view.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MITEVEX.Views.Views.PremiumButton;

public partial class TrialExpiredView : UserControl
{
    public TrialExpiredView()
    {
        // Builds child controls from the paired XAML markup.
        InitializeComponent();
    }
}
