using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.Core.Views.Views.Dashboards;

public partial class DashboardView
{
    partial void OnAddWidgetsOpening() => (DataContext as DashboardViewModel)?.PrepareAddWidgetsFlyout();

    partial void OnAddWidgetsClosed() => (DataContext as DashboardViewModel)?.AddWidgetsFlyout.ReleaseAfterClose();
}
