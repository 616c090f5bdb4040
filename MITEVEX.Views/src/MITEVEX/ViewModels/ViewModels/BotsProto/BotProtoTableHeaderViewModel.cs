/*
 * Holds a single reactive boolean for the bot table header, named after showing archived bots,
 * which views can bind to and watch.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.ViewModels;
using MITEVEX.ViewModels.Models;
using MITEVEX.ViewModels.ViewModels.FilterFlyout;
using VirtualGrid.Avalonia.ViewModels;
using VirtualGrid.Avalonia.ViewModels.Helpers;
using VirtualGrid.Common.Filtering;
using VirtualGrid.Common.Sorting;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class BotProtoTableHeaderViewModel : ViewModel
{
    [Reactive] private bool _showArchived;
}
