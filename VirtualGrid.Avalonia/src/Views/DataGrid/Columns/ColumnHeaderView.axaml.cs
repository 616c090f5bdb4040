using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using System.Diagnostics.CodeAnalysis;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Views.DataGrid.Columns;

public partial class ColumnHeaderView : UserControl
{
    public ColumnHeaderView()
    {
        this.InitializeComponent();

        if (this.ContextMenu is { } menu)
        {
            // The "menuOpen" class keeps the settings icon visible while the menu is open.
            menu.Opened += (s, e) => this.Classes.Add("menuOpen");
            menu.Closed += (s, e) => this.Classes.Remove("menuOpen");
        }
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (this.DataContext is ColumnHeaderViewModel header)
        {
            header.LastDragSource = ColumnDragSource.ColumnHeader;
        }
    }

    private void SettingsIcon_OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Context menu isn't attached directly to the icon.
        // Instead we trigger the ContextRequested event so the behaviour above can attach to it.
        // We need to trigger it manually because pointer events are swallowed by the ancestral drag and drop behaviour.
        var args = new ContextRequestedEventArgs(e);
        RaiseEvent(args);

        // If no handler took the request, open the menu directly.
        if (!args.Handled)
        {
            this.ContextMenu?.Open();
        }

        // Stops the release bubbling on to the DockPanel, whose behaviour runs the header command
        // on release.
        e.Handled = true;
    }
}
