/*
 * Fills the preview's two palette controls, StationPalette and RawPalette, with one shared fixed
 * list of ten colors, so both show the same swatches.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace TEMImage.Shared.UI.Controls;

public partial class MapColorShortcutPalettePreview : UserControl
{
    private static readonly IReadOnlyList<Color> PreviewColors =
    [
        Color.Parse("#DC2626"),
        Color.Parse("#EA580C"),
        Color.Parse("#16A34A"),
        Color.Parse("#0891B2"),
        Color.Parse("#2563EB"),
        Color.Parse("#7C3AED"),
        Color.Parse("#DB2777"),
        Color.Parse("#374151"),
        Colors.Black,
        Colors.White
    ];

    public MapColorShortcutPalettePreview()
    {
        InitializeComponent();

        // InitializeComponent has to run first, because it creates the named palette controls that
        // these assignments reach.
        StationPalette.Colors = PreviewColors;
        RawPalette.Colors = PreviewColors;
    }
}
