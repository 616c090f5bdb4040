/*
 * Exposes a grid of bot trade feedback entries keyed by Guid, with one row view model per entry.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Common;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class BotTradeFeedbackViewModel : ViewModel
{
    public DataGridViewModel<UIBotTradeFeedback, Guid, UIBotTradeFeedbackViewModel> DataGrid { get; }
}
