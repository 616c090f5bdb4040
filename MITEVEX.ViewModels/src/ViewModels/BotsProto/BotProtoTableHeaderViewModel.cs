/*
 * Header state for the bot proto table, holding one observable flag, ShowArchived.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public partial class BotProtoTableHeaderViewModel : ViewModelBase
{
    [ObservableProperty]
    public partial bool ShowArchived { get; set; }
}
