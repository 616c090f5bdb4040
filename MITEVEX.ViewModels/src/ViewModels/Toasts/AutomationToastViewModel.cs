/*
 * Holds an automation's name and message, both fixed at construction, for display in a toast.
 */
using MITEVEX.Core.ViewModels.ViewModels;

namespace MITEVEX.ViewModels.ViewModels.Toasts
{
    public sealed class AutomationToastViewModel : ViewModelBase
    {
        public AutomationToastViewModel(string name, string message)
        {
            Name = name;
            Message = message;
        }

        public string Name { get; }
        public string Message { get; }
    }
}
