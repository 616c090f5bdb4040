/*
 * Wraps the endpoint ping view model as a dashboard widget whose title is the Header constant.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.InternetHealth;

public class InternetHealthEndPointPingWidgetViewModel(
    InternetHealthEndPointPingViewModel content)
    : WidgetViewModel<InternetHealthEndPointPingViewModel>(content, Header)
{
    public const string Header = "Endpoint Ping";
}
