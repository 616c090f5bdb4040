/*
 * Avalonia user control whose layout and controls come from its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class KeyFileView : UserControl
{
    public KeyFileView()
    {
        // Loads the markup, so its named controls exist only after this call.
        InitializeComponent();
    }
}
