/*
 * Code-behind for a markup-defined Avalonia user control that adds no logic beyond loading its
 * layout.
 */
using System.CodeDom.Compiler;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace MITEVEX.Views.Views.Automations.Notifications;

/// <summary>
/// View for adding/editing toast notifications.
/// </summary>
public partial class AddEditToastNotificationView : UserControl
{
    public AddEditToastNotificationView()
    {
        // Builds the control's content from its paired .axaml markup.
        InitializeComponent();
    }
}
