/*
 * Wraps PlotThemeStyling.Apply so that a plot model can be styled from any thread using the
 * injected dispatcher.
 */
using Avalonia.Threading;
using OxyPlot;
using TEMImage.Shared.Interfaces;
using IDispatcher = TEMImage.Shared.Interfaces.IDispatcher;

namespace TEMImage.Shared.UI.Plot
{

    public class PlotStyler : IPlotStyler
    {
        private readonly IDispatcher _dispatcher;

        public PlotStyler(IDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
        }

        public void ApplyStyling(PlotModel model, bool runOnUiThread = false)
        {
            // Off the UI thread with runOnUiThread set, the styling is posted and runs after this
            // method returns.
            if (runOnUiThread && !_dispatcher.CheckAccess())
            {
                _dispatcher.Post(() => PlotThemeStyling.Apply(model));
                return;
            }

            PlotThemeStyling.Apply(model);
        }
    }
}
