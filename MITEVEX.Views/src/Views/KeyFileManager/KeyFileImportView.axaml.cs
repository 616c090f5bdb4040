/*
 * Avalonia user control whose constructor only loads its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace MITEVEX.Views.Views.KeyFileManager;

public partial class KeyFileImportView : UserControl
{
    public KeyFileImportView()
    {
        InitializeComponent();
    }
}
