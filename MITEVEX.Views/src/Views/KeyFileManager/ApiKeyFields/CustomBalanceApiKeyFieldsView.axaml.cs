/*
 * Code-behind for an Avalonia user control whose layout is defined in its paired XAML file.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace MITEVEX.Views.Views.KeyFileManager.ApiKeyFields;

public partial class CustomBalanceApiKeyFieldsView : UserControl
{
    public CustomBalanceApiKeyFieldsView()
    {
        // Builds the control tree from that XAML; named child controls exist only after this call.
        InitializeComponent();
    }
}
