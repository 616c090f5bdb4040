using Avalonia.Controls;
using MITEVEX.Core.ViewModels.Services.Platform;
using MITEVEX.Core.Views.Services.Platform;

namespace MITEVEX.Core.Views.Behaviors;

/// <summary>
/// Gives the target an <see cref="IClipboardService"/> on the clipboard of the control's window.
/// </summary>
public class InjectClipboardBehavior : InjectServicesBehavior
{
    protected override IEnumerable<(Type Type, object Service)> CreateServices(Control control)
    {
        if (TopLevel.GetTopLevel(control)?.Clipboard is { } clipboard)
        {
            yield return (typeof(IClipboardService), new AvaloniaClipboardService(clipboard));
        }
    }
}
