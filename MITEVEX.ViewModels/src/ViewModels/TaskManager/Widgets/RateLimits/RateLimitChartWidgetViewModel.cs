/*
 * Widget shell that hosts a RateLimitChartViewModel under the title "Rate Limit Chart".
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.RateLimits;

public class RateLimitChartWidgetViewModel(RateLimitChartViewModel content)
    : WidgetViewModel<RateLimitChartViewModel>(content, Header)
{
    public const string Header = "Rate Limit Chart";
}
