/*
 * Avalonia user control code-behind; construction just builds the XAML-declared content.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoManagerView : UserControl
{
    public AlgoManagerView()
    {
        InitializeComponent();
    }
}
