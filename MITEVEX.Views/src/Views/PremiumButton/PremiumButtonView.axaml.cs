/*
 * Avalonia user control whose constructor builds its visual tree from markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.PremiumButton;

public partial class PremiumButtonView : UserControl
{
    public PremiumButtonView()
    {
        // Loads the paired AXAML layout; without it the control stays empty.
        InitializeComponent();
    }
}
