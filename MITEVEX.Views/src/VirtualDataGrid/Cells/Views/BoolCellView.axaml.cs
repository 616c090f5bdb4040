/*
 * Creates a user control whose visual content is loaded at construction from its paired XAML
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class BoolCellView : UserControl
{
    public BoolCellView()
    {
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
