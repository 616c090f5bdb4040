/*
 * Builds small pieces of the line selector in code: brushes filled with one shared accent color,
 * and text blocks whose text binds to the Name or Identifier property of their data context. The
 * bindings resolve against whatever DataContext the block inherits, so the blocks show text only
 * once placed under a context with those properties.
 */
using TEMImage.Shared.UI.ViewModels;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using CompositeBinding = Avalonia.Data.MultiBinding;
using CompositeConverter = Avalonia.Data.Converters.IMultiValueConverter;

namespace TEMImage.Shared.UI.Views.ProcessingSection;

public partial class LineSelectorView : UserControl
{
    /// <summary>
    /// Packed color value read by Color.FromUInt32; both accent brush builders use it, so changing
    /// it changes both.
    /// </summary>
    private const uint AccentColor = 0xFF0058D0;

    /// <summary>
    /// Returns a new brush on every call, so no caller shares an instance with another.
    /// </summary>
    private static IBrush CreatePrimaryAccentBrush()
    {
        return new SolidColorBrush { Color = Color.FromUInt32(AccentColor) };
    }

    private static IBrush CreateSecondaryAccentBrush()
    {
        return new SolidColorBrush { Color = Color.FromUInt32(AccentColor) };
    }

    private static TextBlock BuildNameText()
    {
        var textBlock = new TextBlock();
        // The path is resolved by name against the inherited DataContext at runtime, not checked
        // at compile time.
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        return textBlock;
    }

    private static TextBlock BuildIdentifierText()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Identifier"));
        return textBlock;
    }

    private static TextBlock BuildTrimmedNameText()
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
        // Once the width is constrained, long names end in an ellipsis instead of running past the
        // edge.
        textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        return textBlock;
    }
}
