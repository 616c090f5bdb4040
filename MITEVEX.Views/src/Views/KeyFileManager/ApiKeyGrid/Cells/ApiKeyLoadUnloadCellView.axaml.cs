/*
 * Code-behind for a grid cell control; the constructor loads its XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells;

public partial class ApiKeyWithExchangeLoadUnloadCellView : UserControl
{
    public ApiKeyWithExchangeLoadUnloadCellView()
    {
        InitializeComponent();
    }
}
