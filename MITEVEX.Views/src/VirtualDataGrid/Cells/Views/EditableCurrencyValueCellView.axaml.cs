/*
 * Code-behind for a user control that gets its whole layout from paired XAML markup, which it
 * loads when constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using MITEVEX.Views.Controls;

namespace MITEVEX.Views.VirtualDataGrid.Cells.Views;

public partial class EditableCurrencyCellView : UserControl
{
    public EditableCurrencyCellView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Builds the control from its markup by way of the Avalonia XAML loader.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
