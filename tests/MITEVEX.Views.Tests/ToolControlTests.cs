/*
 * Checks that SWToolControl keeps its shown dockables in step with the ToolDock set as its
 * DataContext. One test moves the control to another window, and the other gives it another dock.
 * Each builds the control with a minimal template holding the named header parts and shows it. It
 * then changes the situation, adds a tool to a dock and reads ShownDockables.
 */
using System.Collections.ObjectModel;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Dock.Avalonia.Controls;
using Dock.Model.Avalonia.Controls;
using Dock.Model.Core;
using MITEVEX.Views.Controls.Docking;

namespace MITEVEX.Views.Tests;

public class ToolControlTests
{
    [AvaloniaFact]
    public void A_tool_control_moved_to_another_window_still_shows_a_tool_added_to_its_dock()
    {
        var dock = new ToolDock { VisibleDockables = new ObservableCollection<IDockable> { new Tool { Title = "Orders" } } };
        var control = NewControl(dock);
        var first = new Window { Content = control };
        first.Show();
        Dispatcher.UIThread.RunJobs();

        // As when the tool is floated: the control leaves one window and enters another.
        first.Content = null;
        // The first window stays open; the control is only detached from it and attached to the
        // new one.
        new Window { Content = control }.Show();
        Dispatcher.UIThread.RunJobs();
        var positions = new Tool { Title = "Positions" };
        // The tool is added after the move, so only a control still listening to this collection
        // lists it.
        dock.VisibleDockables.Add(positions);

        Assert.Equal(new[] { "Orders", "Positions" }, control.ShownDockables.Select(d => d.Title));
    }

    [AvaloniaFact]
    public void A_tool_control_given_another_dock_shows_and_follows_that_dock_s_tools()
    {
        var first = new ToolDock { VisibleDockables = new ObservableCollection<IDockable> { new Tool { Title = "Orders" } } };
        var second = new ToolDock { VisibleDockables = new ObservableCollection<IDockable> { new Tool { Title = "Trades" } } };
        var control = NewControl(first);
        new Window { Content = control }.Show();
        Dispatcher.UIThread.RunJobs();

        // As when a rebuilt layout hands the same control another tool dock.
        control.DataContext = second;
        // A tool added to the old dock must not appear, while one added to the new dock must.
        first.VisibleDockables.Add(new Tool { Title = "Positions" });
        second.VisibleDockables.Add(new Tool { Title = "Fills" });

        Assert.Equal(new[] { "Trades", "Fills" }, control.ShownDockables.Select(d => d.Title));
    }

    // The header parts the control looks up in its template.
    private static SWToolControl NewControl(ToolDock dock) => new()
    {
        DataContext = dock,
        Template = new FuncControlTemplate<SWToolControl>((_, scope) => new Grid
        {
            Name = "Part_Grid",
            Children =
            {
                new Border { Name = "Part_HeaderBorder" }.RegisterInNameScope(scope),
                new ToolTabStrip { Name = "PART_TabStrip" }.RegisterInNameScope(scope),
                new Button { Name = "Part_UnhideDockablesButton" }.RegisterInNameScope(scope),
            },
        }.RegisterInNameScope(scope)),
    };
}
