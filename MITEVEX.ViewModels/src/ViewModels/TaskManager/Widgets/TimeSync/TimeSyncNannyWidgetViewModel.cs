/*
 * Wraps a TimeSyncNannyViewModel as dashboard widget content, passing the fixed "Time Sync" header
 * to the base class.
 */
namespace MITEVEX.ViewModels.ViewModels.TaskManager.Widgets.TimeSync;

using ReactiveUI;
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public class TimeSyncNannyWidgetViewModel : WidgetViewModel<TimeSyncNannyViewModel>
{
  public const string Header = "Time Sync";

  public TimeSyncNannyWidgetViewModel(TimeSyncNannyViewModel content) : base(content, Header)
  {
  }
}
