/*
 * Opens a dashboard through the shared test helpers and renders it in a headless window. It checks
 * that the Alpha widget's view, its title and its header text all appear in the visual tree. It
 * also checks that the EmptyState control is hidden while a widget is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Themes.Fluent;
using MITEVEX.Core.ViewModels.Tests;
using MITEVEX.Core.Views.Controls;
using MITEVEX.Core.Views.Views.Dashboards;

namespace MITEVEX.Core.Views.Tests;

public class DashboardViewTests
{
    [AvaloniaFact]
    public async Task A_dashboard_shows_its_widget_and_the_widgets_header_in_the_dock()
    {
        // Adds the Dock theme so the dock controls have templates and produce visual children to
        // search.
        Application.Current!.Styles.Add(new DockFluentTheme());
        // A new temp subfolder keeps layouts and templates from other runs out of this dashboard.
        var dashboard = await Dashboards.OpenAsync(Dashboards.CreateServices(Directory.CreateTempSubdirectory("dashboards").FullName));
        dashboard.GetWidgets().OfType<AlphaWidget>().Single().HeaderContent = "Alpha's header";
        var window = new Window { Width = 800, Height = 600, Content = new DashboardView { DataContext = dashboard } };
        // In the program the view locator finds each widget's view.
        window.DataTemplates.Add(new FuncDataTemplate<AlphaWidget>((_, _) => new TextBlock { Text = "Alpha's view" }));
        window.Show();
        // Running queued jobs lets templating and layout finish before the tree is searched.
        Dispatcher.UIThread.RunJobs();

        var texts = window.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Alpha's view", texts);
        Assert.Contains("Alpha", texts);
        Assert.Contains("Alpha's header", texts);
        Assert.False(window.GetVisualDescendants().OfType<EmptyState>().Single().IsVisible);
    }
}
