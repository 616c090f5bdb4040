/*
 * Declares an empty sealed AvaloniaObject subclass that adds no members of its own.
 */
using Avalonia;
using Avalonia.Controls;

namespace TEMImage.Shared.UI.ContextMenu;

public sealed class ContextMenuOwner : AvaloniaObject
{
}
