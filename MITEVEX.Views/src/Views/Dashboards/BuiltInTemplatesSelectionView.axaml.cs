/*
 * Avalonia user control whose layout comes from its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Dashboards;

public partial class BuiltInTemplatesSelectionView : UserControl
{
    public BuiltInTemplatesSelectionView()
    {
        // Loads the XAML layout so its child controls exist.
        InitializeComponent();
    }
}
