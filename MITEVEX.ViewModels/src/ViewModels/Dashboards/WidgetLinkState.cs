/*
 * Link states for a dashboard widget: unassigned, no instrument, initializing or ready.
 */
namespace MITEVEX.ViewModels.ViewModels.Dashboards;

public enum WidgetLinkState
{
    Unassigned,
    NoInstrument,
    Initializing,
    Ready
}
