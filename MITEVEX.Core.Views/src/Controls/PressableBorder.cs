using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Input;

namespace MITEVEX.Core.Views.Controls;

/// <summary>
/// A border that takes the :pressed pseudo-class while the pointer is held down on it, so styles
/// can show it being pressed like a button.
/// </summary>
[PseudoClasses(":pressed")]
public class PressableBorder : Border
{
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            PseudoClasses.Set(":pressed", true);
        }
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        PseudoClasses.Set(":pressed", false);
    }

    protected override void OnPointerCaptureLost(PointerCaptureLostEventArgs e)
    {
        base.OnPointerCaptureLost(e);
        PseudoClasses.Set(":pressed", false);
    }
}
