/*
 * Wraps a BotFatherProtoViewModel as a document, taking its header and icon key from static
 * members of that view model class.
 */
using MITEVEX.Core.ViewModels.ViewModels.Documents;
using MITEVEX.Utilities;
using static MITEVEX.ViewModels.Services.DesktopServices;


namespace MITEVEX.ViewModels.ViewModels.BotsProto;


public class BotFatherProtoDocumentViewModel : DocumentViewModel<BotFatherProtoViewModel>
{
    public BotFatherProtoDocumentViewModel(BotFatherProtoViewModel content) : base(content, BotFatherProtoViewModel.Header, BotFatherProtoViewModel.IconKey)
    {

    }
}
