/*
 * Avalonia user control with no logic beyond loading its XAML-defined layout.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.Automations;

public partial class AutomationsTableHeaderView : UserControl
{
    public AutomationsTableHeaderView()
    {
        InitializeComponent();
    }
}
