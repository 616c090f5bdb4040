/*
 * Code-behind for a grid group header cell; construction only loads its XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells;

public partial class ApiKeyWithExchangeApiKeyIsValidGroupHeaderCellView : UserControl
{
    public ApiKeyWithExchangeApiKeyIsValidGroupHeaderCellView()
    {
        InitializeComponent();
    }
}
