using Avalonia.Controls;

namespace TEMImage.Shared.UI.WIndowSizing;

/// <summary>A window that fits its size to its owner's screen before it is first shown.</summary>
public interface IPreShowScreenConstrainable
{
    void ConstrainToOwnerScreen(Window owner);
}
