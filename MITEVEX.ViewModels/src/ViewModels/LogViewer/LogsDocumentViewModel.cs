/*
 * Wraps a LogsViewModel as a document titled "Logs" with a system icon, and hides the pin button
 * on that content.
 */
using MITEVEX.Core.ViewModels.ViewModels.Documents;

namespace MITEVEX.ViewModels.ViewModels.LogViewer;

public class LogsDocumentViewModel : DocumentViewModel<LogsViewModel>
{
    public new const string Header = "Logs";
    public new const string IconKey = "iconSystem";

    public LogsDocumentViewModel(LogsViewModel content) : base(content, Header, IconKey)
    {
        Content.ShowPinButton = false;
    }
}
