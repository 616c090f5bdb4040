/*
 * Code-behind whose constructor only loads the control's markup-defined content.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.LogViewer;

public partial class LogItemView : UserControl
{
    public LogItemView()
    {
        InitializeComponent();
    }
}
