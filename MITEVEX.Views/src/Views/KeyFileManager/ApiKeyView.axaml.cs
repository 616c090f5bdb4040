/*
 * Avalonia user control whose constructor only loads its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class ApiKeyView : UserControl
{
    public ApiKeyView()
    {
        // Controls declared in the markup exist only after this call.
        InitializeComponent();
    }
}
