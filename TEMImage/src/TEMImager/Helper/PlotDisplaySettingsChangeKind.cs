/*
 * Bit flags naming which plot display settings changed; flags combine with bitwise OR, and None
 * (zero) means nothing changed.
 */
using System;

namespace TEMImager.Helper;

[Flags]
public enum PlotDisplaySettingsChangeKind
{
    None = 0,
    Colormap = 1 << 0,
    Range = 1 << 1,
    DoiMaskVisibility = 1 << 2,
    DoiMaskOpacity = 1 << 3
}
