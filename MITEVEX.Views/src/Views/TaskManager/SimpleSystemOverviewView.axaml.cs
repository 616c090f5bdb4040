/*
 * Avalonia user control whose layout is defined in its paired XAML markup.
 */
using Avalonia.Controls;

namespace MITEVEX.Views.Views.TaskManager;

public partial class SimpleSystemOverviewView : UserControl
{
    public SimpleSystemOverviewView()
    {
        // Builds the controls declared in the markup for this instance.
        this.InitializeComponent();
    }
}
