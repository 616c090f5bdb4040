using Avalonia.Controls.Primitives;

namespace Avalonia.Controls.Presentation;

/// <summary>
/// A cell element that can be told that it is about to be bound to another row while it stays in
/// place: BeginRebind before, EndRebind after, with realized false when no row took it.
/// </summary>
public abstract class PresentationCell : TreeDataGridCell
{
    public virtual void BeginRebind()
    {
    }

    public virtual void EndRebind(bool realized)
    {
    }
}
