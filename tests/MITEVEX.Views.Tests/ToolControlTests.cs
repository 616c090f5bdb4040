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
        // The header parts the control looks up in its template.
        var control = new SWToolControl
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
        var first = new Window { Content = control };
        first.Show();
        Dispatcher.UIThread.RunJobs();

        // As when the tool is floated: the control leaves one window and enters another.
        first.Content = null;
        new Window { Content = control }.Show();
        Dispatcher.UIThread.RunJobs();
        var positions = new Tool { Title = "Positions" };
        dock.VisibleDockables.Add(positions);

        Assert.Equal(new[] { "Orders", "Positions" }, control.ShownDockables.Select(d => d.Title));
    }
}
