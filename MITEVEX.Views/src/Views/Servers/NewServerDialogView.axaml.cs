/*
 * Avalonia user control whose content is built from its XAML markup by InitializeComponent.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Servers;

public partial class NewServerDialogView : UserControl
{
    public NewServerDialogView()
    {
        InitializeComponent();
    }
}
