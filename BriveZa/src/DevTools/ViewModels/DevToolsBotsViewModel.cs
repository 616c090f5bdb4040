/*
 * A developer-tools panel, shown as a maximizable 1024x768 window rather than a dialog, whose two
 * commands open the bot prototype document tabs through the injected tab manager.
 */
using CommunityToolkit.Mvvm.Input;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.ViewModels.ViewModels.BotsProto;
using MITEVEX.ViewModels.ViewModels.DevTools;

namespace BriveZa.DevTools.ViewModels;

[DevToolName("Bots")]
public partial class DevToolsBotsViewModel : DevToolViewModelBase
{
    private readonly ITabManager _tabManager;

    public DevToolsBotsViewModel(ITabManager tabManager)
        : base(new DialogSize(1024, 768))
    {
        _tabManager = tabManager;
    }

    public override bool ShowAsDialog => false;

    public override bool CanMaximize => true;

    /// <summary>
    /// The toolkit's source generator turns each such method into a bindable command property, so
    /// the class must stay partial.
    /// </summary>
    [RelayCommand]
    private void LaunchBotFatherProto()
    {
        _tabManager.SelectOrCreateTab<BotFatherProtoDocumentViewModel>();
    }

    [RelayCommand]
    private void LaunchSpreaderBotProto()
    {
        _tabManager.SelectOrCreateTab<SpreaderBotProtoDocumentViewModel>();
    }
}
