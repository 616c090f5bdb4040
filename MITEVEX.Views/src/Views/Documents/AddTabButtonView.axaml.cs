/*
 * Code-behind for the add-tab button view, whose constructor only loads its XAML.
 */
using Avalonia.Controls;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Documents;

public partial class AddTabButtonView : UserControl
{
    public AddTabButtonView()
    {
        InitializeComponent();
    }
}
