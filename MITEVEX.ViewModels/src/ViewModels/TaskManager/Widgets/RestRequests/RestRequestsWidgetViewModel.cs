/*
 * Wraps the REST request list as a dashboard widget titled "Rest Requests" and passes the content
 * to the widget base.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests
{
    public class RestRequestsWidgetViewModel : WidgetViewModel<RestRequestsViewModel>
    {
        public const string Header = "Rest Requests";
        public RestRequestsWidgetViewModel(RestRequestsViewModel content) : base(content, Header)
        {

        }
    }
}
