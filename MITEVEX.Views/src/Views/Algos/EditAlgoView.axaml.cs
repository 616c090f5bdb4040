/*
 * Avalonia user control code-behind; its constructor just builds the XAML-declared visual tree.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class EditAlgoView : UserControl
{
    public EditAlgoView()
    {
        InitializeComponent();
    }
}
