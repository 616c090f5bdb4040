/*
 * Code-behind for a user control whose shown work is only building its XAML-declared content when
 * the control is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Xaml.Interactions.Custom;
using Avalonia.Xaml.Interactions.DragAndDrop;
using Avalonia.Xaml.Interactivity;
using VirtualGrid.Avalonia.Views.DataGrid.Behaviors;
using VirtualGrid.Avalonia.Views.DataGrid.Columns;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Views.DataGrid.Groups
{
    public partial class GroupSelectorView : UserControl
    {
        public GroupSelectorView()
        {
            // Loads the paired XAML markup into this control, so named child elements exist only
            // after this call.
            this.InitializeComponent();
        }
    }
}
