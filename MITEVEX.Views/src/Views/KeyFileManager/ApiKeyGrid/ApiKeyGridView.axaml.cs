/*
 * Code-behind for the API key grid control, whose constructor only builds its visual tree from the
 * paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Xaml.Interactivity;
using MITEVEX.Core.Views;
using MITEVEX.Core.Views.Behaviors;
using VirtualGrid.Avalonia.Views.DataGrid;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyGrid;

public partial class ApiKeyGridView : UserControl
{
    public ApiKeyGridView()
    {
        InitializeComponent();
    }
}
