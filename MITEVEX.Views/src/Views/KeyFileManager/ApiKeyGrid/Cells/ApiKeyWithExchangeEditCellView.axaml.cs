/*
 * Code-behind for a user control whose content is built entirely from its paired markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells;

public partial class ApiKeyWithExchangeEditCellView : UserControl
{
    public ApiKeyWithExchangeEditCellView()
    {
        InitializeComponent();
    }
}
