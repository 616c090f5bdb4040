/*
 * Avalonia user control whose content is defined in XAML.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoDetailsDocumentView : UserControl
{
    public AlgoDetailsDocumentView()
    {
        this.InitializeComponent(loadXaml: true);
    }
}
