using Avalonia.Controls;
using Avalonia.VisualTree;
using MITEVEX.Core.ViewModels.Services.Dialogs;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Core.Views.Behaviors;

/// <summary>
/// Gives the target the <see cref="IOverlayDialogService"/> of the nearest
/// <see cref="OverlayDialogHost"/>: the attached control itself or its closest ancestor.
/// </summary>
public class InjectOverlayDialogServiceBehavior : InjectServicesBehavior
{
    protected override IEnumerable<(Type Type, object Service)> CreateServices(Control control)
    {
        var host = control as OverlayDialogHost ?? control.FindAncestorOfType<OverlayDialogHost>();
        if (host is not null)
        {
            yield return (typeof(IOverlayDialogService), host);
        }
    }
}
