/*
 * Shows one task manager monitor row for a stubbed nanny in warning state and checks its name
 * text, and that its status dot is filled with and glows in the theme's warning colour.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MITEVEX.Models.DTO.System;
using MITEVEX.Models.Interfaces;
using MITEVEX.ViewModels.Tests;
using MITEVEX.ViewModels.ViewModels.TaskManager;
using MITEVEX.Views.Views.TaskManager;

namespace MITEVEX.Views.Tests;

public class TaskManagerViewTests
{
    [AvaloniaFact]
    public void A_task_manager_monitor_shows_its_nanny_with_the_status_colour_and_glow()
    {
        // The stub answers only Name and Status, each read through the given function; Warning is
        // the level whose colour the dot is checked against.
        var nanny = Stub<INanny<TimeDataSnapshot, NannyStatus>>.Create(
            ("Name", () => "Time Sync"),
            ("Status", () => new NannyStatus(NannyStatusLevel.Warning, DateTime.UtcNow)));
        using var item = new TaskManagerMonitorItemViewModel<TimeDataSnapshot, NannyStatus>(nanny);
        // As the Task Manager's monitor menu shows each nanny, with the program's resources.
        var window = new Window { Content = new TaskManagerMonitorItemView { DataContext = item } };
        window.Show();
        Dispatcher.UIThread.RunJobs();

        Assert.Contains("Time Sync", window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
        var dot = window.GetVisualDescendants().OfType<Ellipse>().Single();
        // The key is looked up through the window, so the application's resources answer; the cast
        // shows the entry holds a Color, not a brush.
        var warning = (Color)window.FindResource("swStateColorWarning")!;
        Assert.Equal(warning, Assert.IsAssignableFrom<ISolidColorBrush>(dot.Fill).Color);
        Assert.Equal(warning, Assert.IsType<DropShadowEffect>(dot.Effect).Color);
    }
}
