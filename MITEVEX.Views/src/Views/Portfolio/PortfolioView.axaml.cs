/*
 * Avalonia user control whose layout is defined in paired XAML markup.
 */
using Avalonia.Markup.Xaml;
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Portfolio;

public partial class PortfolioView : UserControl
{
	public PortfolioView()
    {
        // Loads the XAML-defined layout; named elements are unavailable before this call.
        InitializeComponent();
    }
}
