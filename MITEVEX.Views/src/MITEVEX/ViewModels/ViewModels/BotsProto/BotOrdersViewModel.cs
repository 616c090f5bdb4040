/*
 * Exposes a grid of bot orders keyed by string, with one row view model per order.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Avalonia.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public class BotOrdersViewModel : ViewModel
{
    public DataGridViewModel<UIBotOrder, string, UIBotOrderViewModel> DataGrid { get; }
}
