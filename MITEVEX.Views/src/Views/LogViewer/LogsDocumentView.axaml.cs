using Avalonia.Controls;

namespace MITEVEX.Views.Views.LogViewer;

public partial class LogsDocumentView : UserControl
{
    public LogsDocumentView()
    {
        InitializeComponent();
    }
}
