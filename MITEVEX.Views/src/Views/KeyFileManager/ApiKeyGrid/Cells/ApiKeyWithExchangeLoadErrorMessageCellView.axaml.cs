/*
 * Code-behind for a user control with no logic of its own; the constructor only loads its paired
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid.Cells;

public partial class ApiKeyWithExchangeLoadErrorMessageCellView : UserControl
{
    public ApiKeyWithExchangeLoadErrorMessageCellView()
    {
        InitializeComponent();
    }
}
