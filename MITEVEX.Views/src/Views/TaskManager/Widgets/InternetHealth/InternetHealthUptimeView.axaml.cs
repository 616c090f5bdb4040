/*
 * Avalonia user control whose constructor does nothing beyond loading its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.InternetHealth;

public partial class InternetHealthUptimeView : UserControl
{
    public InternetHealthUptimeView()
    {
        // Builds the controls declared in the paired XAML file.
        InitializeComponent();
    }
}
