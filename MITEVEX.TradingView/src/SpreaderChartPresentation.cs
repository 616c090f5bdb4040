/*
 * Wraps a session factory so that each session it creates has its view shown through the inherited
 * host. Present needs the session to expose a view, shows that view, and subscribes to the view's
 * disposal. When the view is disposed, the handler unsubscribes and clears the view only if it is
 * still the one displayed.
 */
using System;

namespace MITEVEX.TradingView;

public sealed class SpreaderChartPresentation : ChartPresentationHost, ISpreaderChartSessionFactory
{
    readonly ISpreaderChartSessionFactory _factory;
    public SpreaderChartPresentation(ISpreaderChartSessionFactory factory) => _factory = factory;
    public ISpreaderLineChartSession CreateLineChartSession() => Present(_factory.CreateLineChartSession());
    public ISpreadCandleChartSession CreateCandleChartSession() => Present(_factory.CreateCandleChartSession());
    T Present<T>(T session)
    {
        // A session that exposes no view throws here, before the current view is replaced.
        var view = session as IChartSessionView ?? throw new InvalidOperationException("The visual chart factory must supply a chart view.");
        SetView(view.View);
        view.ViewDisposed += OnViewDisposed;
        return session;
    }
    void OnViewDisposed(object sender, EventArgs args)
    {
        if (sender is not IChartSessionView view) return;
        view.ViewDisposed -= OnViewDisposed;
        ClearView(view.View);
    }
}
