/*
 * Extension helpers that build Dock layouts fluently on an IFactory. They wrap dockables in tool
 * docks, set split proportions and the active dockable, and build or fill vertical and horizontal
 * layouts. The orientation-specific helpers pass straight to Layout and Fill. Dock routes a left
 * placement to Fill and every other operation to the factory's SplitToDock.
 */
using Dock.Model.Core;
using Dock.Model.Controls;

namespace MITEVEX.Core.ViewModels.ViewModels.Dashboards;

public static partial class FactoryExtensions
{
    /// <summary>
    /// All widgets go into one new tool dock as its visible dockables; its active dockable and
    /// proportion are not set here.
    /// </summary>
    public static IToolDock Tools(this IFactory factory, params IDockable[] widget)
    {
        var toolDock = factory.CreateToolDock();
        toolDock.VisibleDockables = factory.CreateList(widget);
        return toolDock;
    }

    /// <summary>
    /// A widget that is already a dock is returned as it is, so it is not wrapped in an extra tool
    /// dock; otherwise the new tool dock carries over the widget's DockGroup.
    /// </summary>
    public static IDock Tool(this IFactory factory, IDockable widget)
    {
        if (widget is IDock d)
        {
            return d;
        }

        var toolDock = factory.CreateToolDock();
        toolDock.VisibleDockables = factory.CreateList(widget);
        toolDock.DockGroup = widget.DockGroup;
        return toolDock;
    }

    /// <summary>
    /// Both proportions get the same value, so 0.3 sets Proportion and CollapsedProportion to 0.3;
    /// the same object is returned for chaining.
    /// </summary>
    public static IDockable WithProportion(this IDockable dockable, double proportion)
    {
        dockable.Proportion = proportion;
        dockable.CollapsedProportion = proportion;
        return dockable;
    }

    /// <summary>
    /// Overload for docks, so a chain keeps the IDock type.
    /// </summary>
    public static IDock WithProportion(this IDock dock, double proportion)
    {
        dock.Proportion = proportion;
        dock.CollapsedProportion = proportion;
        return dock;
    }

    public static IDock WithActive(this IDock dock, IDockable dockable)
    {
        dock.ActiveDockable = dockable;
        return dock;
    }

    public static IDock VerticalLayout(this IFactory factory, params IDockable[] widgets)
    {
        return Layout(factory, Orientation.Vertical, widgets);
    }

    public static IDock HorizontalLayout(this IFactory factory, params IDockable[] widgets)
    {
        return Layout(factory, Orientation.Horizontal, widgets);
    }

    public static void VerticalFill(this IFactory factory, IDock dock, params IDockable[] widgets)
    {
        Fill(factory, dock, Orientation.Vertical, widgets);
    }

    public static void HorizontalFill(this IFactory factory, IDock dock, params IDockable[] widgets)
    {
        Fill(factory, dock, Orientation.Horizontal, widgets);
    }

    /// <summary>
    /// Left is filled horizontally into the dock rather than split.
    /// </summary>
    public static void Dock(this IFactory factory, IDock dock, IDockable dockable, DockOperation operation)
    {
        if (operation == DockOperation.Left)
        {
            Fill(factory, dock, Orientation.Horizontal, [dockable]);
            return;
        }

        factory.SplitToDock(dock, dockable, operation);
    }
}
