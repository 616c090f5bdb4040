/*
 * Exposes the grid of bot representations keyed by Guid that BotFatherProtoViewModel reads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using MITEVEX.ViewModels.ViewModels.VirtualGridHelpers;
using VirtualGrid.Avalonia.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class BotProtoGridViewModel : ViewModel
{
    /// <summary>
    /// StopAll iterates this grid's Items and reads IsRunning and UIBotRepr from each item.
    /// </summary>
    public DataGridViewModel<UIBotRepresentation, Guid, UIBotRepresentationViewModel> DataGrid { get; }
}
