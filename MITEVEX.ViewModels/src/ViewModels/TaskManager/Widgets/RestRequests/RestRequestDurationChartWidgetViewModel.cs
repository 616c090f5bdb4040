/*
 * Wraps the request-duration chart as a dashboard widget titled "Request Duration" and passes both
 * to the widget base.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RestRequests
{
    public class RestRequestDurationChartWidgetViewModel : WidgetViewModel<RestRequestDurationChartViewModel>
    {
        public const string Header = "Request Duration";

        public RestRequestDurationChartWidgetViewModel(RestRequestDurationChartViewModel content) : base(content, Header)
        {

        }
    }
}
