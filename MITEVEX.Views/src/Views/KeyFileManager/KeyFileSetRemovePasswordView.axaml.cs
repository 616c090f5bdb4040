/*
 * Avalonia user control whose constructor only loads its paired markup layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class KeyFileSetRemovePasswordView : UserControl
{
    public KeyFileSetRemovePasswordView()
    {
        // Without this call the control shows none of its markup content.
        InitializeComponent();
    }
}
