/*
 * Code-behind for an Avalonia user control; its whole layout comes from the paired XAML.
 */
using Avalonia.Controls;

namespace BriveZa.DevTools.Views.FunctionalTesting;

public partial class FunctionalSWExchangeCheapTestingView : UserControl
{
    public FunctionalSWExchangeCheapTestingView()
    {
        InitializeComponent();
    }
}
