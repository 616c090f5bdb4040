/*
 * Groups four views of one bot, which are feedback, orders, trade feedback and fills. Each is
 * built from the same bot in the constructor. Suspend and Resume are passed on to each child's
 * grid, and Dispose is passed on to each child, so callers handle the group as one unit.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.Models.Interfaces.Algos.Bots;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Extensions;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Toolbox;
using VirtualGrid.Common;
using ViewModelBase = MITEVEX.Core.ViewModels.ViewModels.ViewModelBase;

namespace MITEVEX.ViewModels.ViewModels.BotsProto
{
    public class BotInsightsViewModel : ViewModelBase, IDisposable
    {
        public BotInsightsViewModel(IBot bot)
        {
            Bot = bot;
            Feedback = new BotFeedbackViewModel(bot);
            Orders = new BotOrdersViewModel(bot);
            TradeFeedback = new BotTradeFeedbackViewModel(bot);
            Fills = new BotFillsViewModel(bot);
        }

        public IBot Bot { get; }
        public BotFeedbackViewModel Feedback { get; }
        public BotOrdersViewModel Orders { get; }
        public BotTradeFeedbackViewModel TradeFeedback { get; }
        public BotFillsViewModel Fills { get; }

        /// <summary>
        /// Only the grids are paused here. Fills stays subscribed to deltas while suspended,
        /// because it unsubscribes only in Dispose.
        /// </summary>
        public void Suspend()
        {
            Feedback.DataGrid.SuspendUpdates();
            Orders.DataGrid.SuspendUpdates();  
            TradeFeedback.DataGrid.SuspendUpdates();
            Fills.DataGrid.SuspendUpdates();
        }

        /// <summary>
        /// This resumes all four grids in the same order Suspend paused them, so each suspend has a
        /// matching resume.
        /// </summary>
        public void Resume()
        {
            Feedback.DataGrid.ResumeUpdates();
            Orders.DataGrid.ResumeUpdates();
            TradeFeedback.DataGrid.ResumeUpdates();
            Fills.DataGrid.ResumeUpdates();
        }

        /// <summary>
        /// Each child disposes its own grid and subscriptions. The Bot passed in is left untouched.
        /// </summary>
        public void Dispose()
        {
            Feedback.Dispose();
            Orders.Dispose();
            TradeFeedback.Dispose();
            Fills.Dispose();
        }
    }
}
