/*
 * Exposes a grid of bot fills keyed by string, with one row view model per fill.
 */
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Models;
using VirtualGrid.Avalonia.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public class BotFillsViewModel : ViewModel
{
    public DataGridViewModel<UIBotFill, string, UIBotFillViewModel> DataGrid { get; }
}
