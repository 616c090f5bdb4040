/*
 * Links every ContextMenu that opens inside a CustomCellHost to that host, so the host is told
 * when the menu opens and when it closes. Class handlers for OpenedEvent and ClosedEvent on
 * ContextMenu are registered once, in the static constructor. Initialize has an empty body;
 * calling it only forces that constructor to run. OpenMenus is keyed weakly by menu and holds the
 * host through a WeakReference, so the tracker keeps neither of them alive.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using VirtualGrid.Avalonia.Views.DataGrid.Cells;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

/// <summary>
/// Отслеживает открытые контекстные меню и связывает их с хостом ячейки, в котором они открыты.
/// </summary>
internal static class RecyclingContextMenuTracker
{
    private static readonly ConditionalWeakTable<ContextMenu, HostReference> OpenMenus;

    private static readonly IDisposable OpenedSubscription;

    private static readonly IDisposable ClosedSubscription;

    static RecyclingContextMenuTracker()
    {
        OpenMenus = new();

        OpenedSubscription =
            MenuBase.OpenedEvent.AddClassHandler(
                typeof(ContextMenu),
                OnMenuOpened,
                RoutingStrategies.Bubble,
                handledEventsToo: false);

        ClosedSubscription =
            MenuBase.ClosedEvent.AddClassHandler(
                typeof(ContextMenu),
                OnMenuClosed,
                RoutingStrategies.Bubble,
                handledEventsToo: false);
    }

    internal static void Initialize()
    {
    }

    private static void OnMenuOpened(
        object? sender,
        RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        // A menu that opens again without a matching close is first unregistered from the host
        // recorded earlier. Through this tracker, a menu therefore stays registered with at most
        // one host.
        if (OpenMenus.TryGetValue(menu,
                out var previousReference))
        {
            if (previousReference.Host
                    .TryGetTarget(
                        out var previousHost))
            {
                previousHost.UnregisterOpenContextMenu(menu);
            }

            OpenMenus.Remove(menu);
        }

        // The nearest CustomCellHost among the menu's logical ancestors owns it. Menus outside any
        // host are not tracked.
        var host = menu
            .GetLogicalAncestors()
            .OfType<CustomCellHost>()
            .FirstOrDefault();

        if (host is null)
            return;

        OpenMenus.Add(menu, new HostReference(host));
        host.RegisterOpenContextMenu(menu);
    }

    private static void OnMenuClosed(
        object? sender,
        RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu)
            return;

        if (OpenMenus.TryGetValue(menu, out var reference))
        {
            if (reference.Host.TryGetTarget(out var host))
            {
                host.UnregisterOpenContextMenu(menu);
            }

            OpenMenus.Remove(menu);
        }

        // Generated items are cleared on every close, whether or not the menu was tracked.
        BuildContextMenuBehavior.ClearGeneratedItems(menu);
    }

    private sealed class HostReference
    {
        public HostReference(CustomCellHost host)
        {
            Host = new WeakReference<CustomCellHost>(host);
        }

        public WeakReference<CustomCellHost> Host { get; }
    }
}
