/*
 * Code-behind for an Avalonia user control whose content is defined in its paired XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace MITEVEX.Views.Views.TaskManager.Widgets.InternetHealth;

public partial class InternetHealthExplanationView : UserControl
{
    public InternetHealthExplanationView()
    {
        // Loads the controls declared in the markup, so it must run before any of them are used.
        InitializeComponent();
    }
}
