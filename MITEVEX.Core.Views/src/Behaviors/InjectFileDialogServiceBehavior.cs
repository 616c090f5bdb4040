using Avalonia.Controls;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.Views.Services.Platform;

namespace MITEVEX.Core.Views.Behaviors;

/// <summary>
/// Gives the target an <see cref="IFileDialog"/> on the storage provider of the control's window.
/// </summary>
public class InjectFileDialogServiceBehavior : InjectServicesBehavior
{
    protected override IEnumerable<(Type Type, object Service)> CreateServices(Control control)
    {
        if (TopLevel.GetTopLevel(control) is { } topLevel)
        {
            yield return (typeof(IFileDialog), new AvaloniaFileDialog(topLevel));
        }
    }
}
