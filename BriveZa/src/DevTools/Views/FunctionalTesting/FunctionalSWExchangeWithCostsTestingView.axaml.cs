/*
 * Code-behind for an Avalonia user control built from its paired XAML markup.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.FunctionalTesting;

public partial class FunctionalSWExchangeWithCostsTestingView : UserControl
{
    public FunctionalSWExchangeWithCostsTestingView()
    {
        // Loads the XAML; named controls stay unset until this runs.
        InitializeComponent();
    }
}
