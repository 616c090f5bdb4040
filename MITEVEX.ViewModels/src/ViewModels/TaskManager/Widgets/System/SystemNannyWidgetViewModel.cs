/*
 * Presents the grouped system monitor view models as a dashboard widget whose header text is the
 * Header constant.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.System;

public class SystemNannyWidgetViewModel : WidgetViewModel<SystemNannyViewModel>
{
    public const string Header = "System";

    public SystemNannyWidgetViewModel(SystemNannyViewModel content) : base(content, Header)
    {
    }
}
