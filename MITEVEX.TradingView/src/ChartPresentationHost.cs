/*
 * Keeps one chart view displayed in at most one content host, and every call except ClearView
 * checks that it runs on the UI thread. Attach moves the current view into a new host and empties
 * the previous one. SetView swaps the view and pushes it into any attached host.
 */
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Threading;

namespace MITEVEX.TradingView;

public class ChartPresentationHost
{
    private ContentControl _host;
    private Control _view;
    public void Attach(ContentControl host)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (ReferenceEquals(_host, host)) return;
        DetachCurrentHost();
        _host = host;
        host.Content = _view;
    }
    public void Detach(ContentControl host)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (ReferenceEquals(_host, host)) DetachCurrentHost();
    }
    protected void SetView(Control view)
    {
        Dispatcher.UIThread.VerifyAccess();
        if (ReferenceEquals(_view, view)) return;
        _view = view;
        if (_host != null) _host.Content = view;
    }
    protected void ClearView(Control view)
    {
        // This does nothing unless the given view is still the current one, so a stale view cannot
        // blank a newer one.
        if (ReferenceEquals(_view, view)) SetView(null);
    }
    private void DetachCurrentHost()
    {
        // The old host is emptied only if it still shows this view, so content set there by other
        // code stays.
        if (_host != null && ReferenceEquals(_host.Content, _view)) _host.Content = null;
        _host = null;
    }
}
