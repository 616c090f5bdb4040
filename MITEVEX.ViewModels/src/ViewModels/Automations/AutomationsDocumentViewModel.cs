/*
 * Wraps an AutomationsViewModel as a document titled "Automations" with the icon key
 * "iconAutomations".
 */
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.ViewModels.ViewModels.Documents;

namespace MITEVEX.ViewModels.ViewModels.Automations
{
    public class AutomationsDocumentViewModel : DocumentViewModel<AutomationsViewModel>
    {
        public AutomationsDocumentViewModel(AutomationsViewModel content) : base(content, "Automations", "iconAutomations")
        {
        }
    }
}
