using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.Buffers;

public partial class BufferNannyWidgetView : UserControl
{
    public BufferNannyWidgetView()
    {
        InitializeComponent();
    }
}
