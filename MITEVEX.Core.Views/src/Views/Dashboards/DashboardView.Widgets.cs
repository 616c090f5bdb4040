using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.Core.Views.Views.Dashboards;

public partial class DashboardView
{
    partial void OnAddWidgetsOpening() => (DataContext as DashboardViewModel)?.PrepareAddWidgetsFlyout();

    partial void OnAddWidgetsClosed() => (DataContext as DashboardViewModel)?.AddWidgetsFlyout.ReleaseAfterClose();

    /// <summary>
    /// Each docked widget shows its header content (close positions, filters, settings…) above its
    /// own view while its HeaderVisible is set. The widget's view comes from the templates outside the
    /// dashboard (the program's view locator), so this template does not find itself again.
    /// </summary>
    private sealed class WidgetHeaderTemplate(DashboardView dashboard) : IDataTemplate
    {
        public bool Match(object? data) => data is IWidget;

        public Control Build(object? data)
        {
            var header = new ContentControl
            {
                [!ContentProperty] = new Binding(nameof(IWidget.HeaderContent)),
                [!IsVisibleProperty] = new Binding(nameof(IWidget.HeaderVisible)),
            };
            DockPanel.SetDock(header, Avalonia.Controls.Dock.Top);
            var frame = new DockPanel { Children = { header } };
            if ((dashboard.Parent as Control)?.FindDataTemplate(data)?.Build(data) is { } view)
            {
                frame.Children.Add(view);
            }

            return frame;
        }
    }
}
