/*
 * Avalonia user control whose constructor only loads its paired XAML layout.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.Algos;

public partial class AlgoManagerDocumentView : UserControl
{
    public AlgoManagerDocumentView()
    {
        InitializeComponent();
    }
}
