/*
 * Wraps a SpreaderBotProtoViewModel as a cloneable docked document, with the header and icon key
 * taken from that view-model's static members.
 */
using MITEVEX.Core.ViewModels.ViewModels.Docking;
using MITEVEX.Core.ViewModels.ViewModels.Documents;

namespace MITEVEX.ViewModels.ViewModels.BotsProto;

public class SpreaderBotProtoDocumentViewModel(SpreaderBotProtoViewModel content) 
    : DocumentViewModel<SpreaderBotProtoViewModel>(content, SpreaderBotProtoViewModel.Header, SpreaderBotProtoViewModel.IconKey), 
    ICloneableDocument;
