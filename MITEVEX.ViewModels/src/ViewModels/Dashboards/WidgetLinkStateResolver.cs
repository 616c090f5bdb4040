/*
 * Reduces a widget's link colour, whether its instrument is resolved, and whether a restore is
 * running to a single link state, checking them in that order.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
namespace MITEVEX.ViewModels.ViewModels.Dashboards;
internal static class WidgetLinkStateResolver
{
    /// <summary>
    /// NoLink always gives Unassigned. A linked widget that has no resolved instrument and is
    /// restoring gets Initializing, and without a restore it gets NoInstrument.
    /// </summary>
    internal static WidgetLinkState Resolve(
        InstrumentLinkColor linkColor,
        bool hasResolvedInstrument,
        bool isRestoring) =>
        linkColor == InstrumentLinkColor.NoLink
            ? WidgetLinkState.Unassigned
            : hasResolvedInstrument
                ? WidgetLinkState.Ready
                : isRestoring
                    ? WidgetLinkState.Initializing
                    : WidgetLinkState.NoInstrument;
}
