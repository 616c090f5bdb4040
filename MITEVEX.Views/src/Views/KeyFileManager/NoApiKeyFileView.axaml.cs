/*
 * Code-behind for an Avalonia user control that loads its XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class NoApiKeyFileView : UserControl
{
    public NoApiKeyFileView()
    {
        // Builds the control tree from the paired markup file.
        InitializeComponent();
    }
}
