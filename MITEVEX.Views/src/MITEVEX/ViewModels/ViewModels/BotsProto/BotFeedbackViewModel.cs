/*
 * Pairs a filter flyout with a grid of bot log entries keyed by Guid, each entry shown through its
 * own row view model.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using VirtualGrid.Avalonia.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public class BotFeedbackViewModel : ViewModel
{
    public FilterFlyoutViewModel FilterFlyoutViewModel { get; }

    public DataGridViewModel<UIBotLogEntry, Guid, UIBotLogEntryViewModel> DataGrid { get; }
}
