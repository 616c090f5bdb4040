/*
 * Code-behind for an Avalonia user control; its constructor only loads the layout declared in the
 * matching XAML markup.
 */
using System.Reactive;

using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Reactive;
using MITEVEX.Core.Views.AttachedProperties;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Views.Views.Automations;


namespace MITEVEX.Views.Views.Automations;

public partial class AutomationView : UserControl
{
    public AutomationView() 
    {
        // Builds the control's visual tree from the markup, so child controls exist only after
        // this call.
        InitializeComponent();
    }
}
