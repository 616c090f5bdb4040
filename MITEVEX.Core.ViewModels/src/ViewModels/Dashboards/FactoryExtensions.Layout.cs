using Dock.Model.Core;
using Dock.Model.Controls;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public static partial class FactoryExtensions
{
    /// <summary>
    /// A proportional dock that lays the dockables out side by side (horizontal) or one above the
    /// other (vertical), with a splitter between each two. A dockable that is not a dock is wrapped
    /// in a tool dock, which takes over its proportion, so the shares given with WithProportion
    /// still apply.
    /// </summary>
    public static IDock Layout(this IFactory factory, Orientation orientation, params IDockable[] widgets)
    {
        var layout = factory.CreateProportionalDock();
        layout.Orientation = orientation;
        layout.VisibleDockables = factory.CreateList<IDockable>();

        foreach (var widget in widgets)
        {
            var child = factory.Tool(widget);
            if (!ReferenceEquals(child, widget))
            {
                child.Proportion = widget.Proportion;
                child.CollapsedProportion = widget.CollapsedProportion;
            }

            // A tab group shows its first tab unless another was made active.
            child.ActiveDockable ??= child.VisibleDockables?.FirstOrDefault();

            if (layout.VisibleDockables.Count > 0)
            {
                layout.VisibleDockables.Add(factory.CreateProportionalDockSplitter());
            }

            layout.VisibleDockables.Add(child);
        }

        layout.DockGroup = widgets.FirstOrDefault()?.DockGroup;
        return layout;
    }

    /// <summary>
    /// Lays the dockables out in the dock, as <see cref="Layout"/> does, and makes that layout the
    /// dock's shown content.
    /// </summary>
    public static void Fill(this IFactory factory, IDock dock, Orientation orientation, params IDockable[] widgets)
    {
        var layout = factory.Layout(orientation, widgets);
        layout.DockGroup = dock.DockGroup;
        dock.VisibleDockables ??= factory.CreateList<IDockable>();
        dock.VisibleDockables.Add(layout);
        dock.ActiveDockable = layout;
        dock.DefaultDockable ??= layout;
    }
}
