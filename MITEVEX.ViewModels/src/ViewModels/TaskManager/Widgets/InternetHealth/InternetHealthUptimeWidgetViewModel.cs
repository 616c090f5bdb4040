/*
 * Wraps the internet health uptime content in a dashboard widget titled "Internet Health".
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public class InternetHealthUptimeWidgetViewModel : WidgetViewModel<InternetHealthUptimeViewModel>
{
    public new const string Header = "Internet Health";

    public InternetHealthUptimeWidgetViewModel(InternetHealthUptimeViewModel content) : base(content, Header) { }
}
