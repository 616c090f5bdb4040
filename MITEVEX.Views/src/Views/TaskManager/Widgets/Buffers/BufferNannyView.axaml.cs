using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager.Widgets.Buffers;

public partial class BufferNannyView : UserControl
{
    public BufferNannyView()
    {
        InitializeComponent();
    }
}
