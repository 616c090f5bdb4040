using Avalonia.Controls;

namespace MITEVEX.Views.Views.Exposures;

public partial class ExposuresDocumentView : UserControl
{
    public ExposuresDocumentView()
    {
        InitializeComponent();
    }
}
