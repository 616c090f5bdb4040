using Avalonia.Controls;
using Avalonia.Media;

namespace TEMImage.Shared.UI.Windowing;

/// <summary>
/// Uniformly scales its content to fit its bounds (capped at 100%, never
/// upscales). Intended to wrap the root panel of a ViewModel-first dialog so
/// that, when the real window is smaller than the design size the content was
/// authored for, the whole UI shrinks as one instead of the window clipping
/// the right edge / bottom edge / overlapping buttons. Identity when the
/// window is at least as large as the design size, so it changes nothing on
/// normal-sized screens.
///
/// Content must be measured at its natural (desired) size, which is what
/// happens when this is dropped in as the content of a dialog window sized by
/// <see cref="Avalonia.Controls.Window.SizeToContent"/>: Viewbox measures its
/// child unconstrained (no layout/height/width on the content), computes a
/// natural size, then scales down to fit once the actual window size is known.
/// Do not set Width/Height on the wrapped child or nest this inside itself,
/// both of which defeat the natural measure it relies on.
/// </summary>
public class DesignScaleViewbox : Viewbox
{
    public DesignScaleViewbox()
    {
        // Uniform keeps the aspect ratio; DownOnly makes this the identity whenever the bounds are
        // at least the content's natural size.
        this.Stretch = Stretch.Uniform;
        this.StretchDirection = StretchDirection.DownOnly;
    }
}
