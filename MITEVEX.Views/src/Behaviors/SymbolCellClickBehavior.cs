/*
 * Reacts to a left or middle mouse release on a cell that carries a symbol and an exchange, and
 * hands that instrument to the host that contains the cell. Ancestors are checked in a fixed
 * order: an instrument-link dashboard, then a DMA view, then the main view, then a host window. In
 * a dashboard widget that publishes selection, an unlinked widget gets a flattened popup menu of
 * link targets, while a linked one publishes the instrument asynchronously. The pointer
 * subscription and the open popup are kept in fields so that attaching again or detaching can
 * release them.
 */
using MITEVEX.ViewModels.Services;
using MITEVEX.ViewModels.ViewModels.DMA;
using MITEVEX.ViewModels.ViewModels.Dashboards;
using MITEVEX.ViewModels.ViewModels;
using MITEVEX.ViewModels.VirtualDataGrid.Models;
using MITEVEX.Views.Views;
using MITEVEX.Views.Views.DMA;
using MITEVEX.Views.Views.Dashboards;
using MITEVEX.Views.Views.Docking;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Avalonia.Xaml.Interactions.Custom;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.Converters;
using MITEVEX.Core.Views.Controls;

namespace MITEVEX.Views.Behaviors
{
    public class SymbolCellClickBehavior : ExecuteCommandOnPointerReleasedBehavior
    {
        /// <summary>
        /// Bindable source of the clicked cell's symbol, exchange and key id; with no value set,
        /// clicks do nothing.
        /// </summary>
        public static readonly StyledProperty<IRequestDMAParameters?> SymbolCellContextProperty = AvaloniaProperty.Register<ExecuteCommandBehaviorBase, IRequestDMAParameters?>(nameof(SymbolCellContext));
        /// <summary>
        /// Defaults to true; when false, releases are ignored.
        /// </summary>
        public static readonly StyledProperty<bool> IsActiveProperty = AvaloniaProperty.Register<SymbolCellClickBehavior, bool>(nameof(IsActive), defaultValue: true);

        private IDisposable? _disposable;
        private ContextMenu? _instrumentLinkMenu;

        public IRequestDMAParameters? SymbolCellContext
        {
            get => GetValue(SymbolCellContextProperty);
            set => SetValue(SymbolCellContextProperty, value);
        }

        public bool IsActive
        {
            get => GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        /// <summary>
        /// The tunnel route lets this handler see the release on its way down to the cell, before
        /// bubble-route handlers. SourceControl takes priority over the attached control when it is
        /// set.
        /// </summary>
        protected override void OnAttachedToVisualTree()
        {
            var source = SourceControl ?? AssociatedObject;

            // Drops any earlier subscription so that attaching again doesn't register a second
            // handler.
            _disposable?.Dispose();
            _disposable = source?.AddDisposableHandler(InputElement.PointerReleasedEvent, OnPointerReleased, RoutingStrategies.Tunnel);

            base.OnAttached();
        }

        protected override void OnDetachedFromVisualTree()
        {
            _disposable?.Dispose();
            // Closing the popup keeps a menu from staying open over a cell that has left the tree.
            _instrumentLinkMenu?.Close();
            _instrumentLinkMenu = null;
            base.OnDetachedFromVisualTree();
        }

        private void OnPointerReleased(object? sender, RoutedEventArgs e)
        {
            // An inactive behavior marks the event unhandled and stops.
            if (!IsActive)
            {
                e.Handled = false;
                return;
            }

            if (e.Handled)
            {
                return;
            }

            if (AssociatedObject == null)
            {
                return;
            }

            // Only a release whose press began with the left or middle button goes on. The pattern
            // variable is reused later for the button and the modifiers.
            if (e is not PointerReleasedEventArgs pointerReleasedEventArgs ||
                (pointerReleasedEventArgs.InitialPressMouseButton != MouseButton.Left &&
                 pointerReleasedEventArgs.InitialPressMouseButton != MouseButton.Middle))
            {
                return;
            }

            var context = SymbolCellContext;
            if (context == null)
            {
                return;
            }

            // An empty symbol or ExchangeName.None ends the click.
            if (string.IsNullOrEmpty(context.SymbolSW))
            {
                return;
            }

            if (context.Exchange == WebService.Models.ExchangeName.None)
            {
                return;
            }

            // Check if InstrumentLinkDashboardView exists as an ancestor
            var instrumentLinkDashboardView = AssociatedObject.FindAncestorOfType<InstrumentLinkDashboardView>();

            // If inside InstrumentLinkDashboardView, navigate to its widget's InstrumentAwareWidgetViewModel
            if (instrumentLinkDashboardView != null)
            {
                // Walks up from the cell itself to the first control whose DataContext is a widget
                // view model.
                var visual = AssociatedObject as Visual;
                InstrumentAwareWidgetViewModel? widgetViewModel = null;

                while (visual != null)
                {
                    if (visual is Control control &&
                        control.DataContext is InstrumentAwareWidgetViewModel instrumentAwareWidgetViewModel)
                    {
                        widgetViewModel = instrumentAwareWidgetViewModel;
                        break;
                    }

                    visual = visual.GetVisualParent();
                }

                // If no widget is found, or it doesn't publish selection, the handler still
                // returns below. So the DMA and main-view routes never run inside a link
                // dashboard.
                if (widgetViewModel != null && widgetViewModel.PublishSelection)
                {
                    // An unlinked widget has no target yet, so the user picks one from a menu. The
                    // event is marked handled only if the menu has entries.
                    if (widgetViewModel.LinkColor == MITEVEX.Core.ViewModels.ViewModels.Dashboards.InstrumentLinkColor.None)
                    {
                        var instrumentLinkMenuItems = widgetViewModel.BuildInstrumentLinkMenuItems(context).ToList();
                        FlattenInstrumentLinkMenuItems(instrumentLinkMenuItems);
                        if (instrumentLinkMenuItems.Count > 0)
                        {
                            OpenInstrumentLinkMenu(instrumentLinkMenuItems);
                            e.Handled = true;
                        }
                        return;
                    }

                    // The discard lets the handler return at once; PublishInstrumentAsync catches
                    // its own failures.
                    _ = PublishInstrumentAsync(widgetViewModel, context);
                    e.Handled = true;
                }

                return;
            }

            // Check if DMAView exists as an ancestor
            var dmaView = AssociatedObject.FindAncestorOfType<DMAView>();

            // If "DMAView is the parent", run the DMA logic
            if (dmaView != null)
            {
                var dmaViewModel = dmaView.DataContext as DMAViewModel;

                if (dmaViewModel != null)
                {
                    // On macOS the Command key (Meta) counts, elsewhere Control. The test is
                    // equality, so Ctrl alone matches but Ctrl+Shift doesn't.
                    var keyModifiersPressed = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;

                    // A middle click or the modifier creates a new DMA and returns without marking
                    // the event handled. A plain left click requests the instrument in the
                    // existing view model.
                    if (pointerReleasedEventArgs.InitialPressMouseButton == MouseButton.Middle 
                        || pointerReleasedEventArgs.KeyModifiers == keyModifiersPressed)
                    {
                        dmaViewModel.CreateNewDMA(context);
                        return;
                    }

                    dmaViewModel.InstrumentRequested(context);
                    e.Handled = true;
                    return;
                }
            }

            // Check if MainView exists as an ancestor
            var mainView = AssociatedObject.FindAncestorOfType<MainView>();

            if (mainView != null)
            {
                var mainViewModel = mainView.DataContext as MainViewModel;

                if (mainViewModel != null)
                {
                    // This route is also reached when a DMA view is found but its DataContext
                    // isn't a DMAViewModel.
                    mainViewModel.Commands.AddNewDma(mainViewModel,
                        context.SymbolSW,
                        context.Exchange,
                        context.ApiKeyUniqueId);
                    e.Handled = true;
                    return;
                }
            }

            // Check if SwHostWindow exists as an ancestor
            var swHostWindow = AssociatedObject.FindAncestorOfType<SwHostWindow>();
            // Last route, for cells in a host window with its own shell context. The window's
            // DataContext goes where the main view passes its view model.
            if (swHostWindow != null &&
                swHostWindow.ShellContext is ShellViewModel swHostShellViewModel)
            {
                swHostShellViewModel.Commands.AddNewDma(swHostWindow.DataContext!,
                    context.SymbolSW,
                    context.Exchange,
                    context.ApiKeyUniqueId);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Logs any exception under the pointer handler's name, so a failed publish doesn't end as
        /// an unobserved task fault.
        /// </summary>
        private static async Task PublishInstrumentAsync(InstrumentAwareWidgetViewModel widgetViewModel, IRequestDMAParameters context)
        {
            try
            {
                await widgetViewModel.RequestInstrument(context.Exchange, context.SymbolSW, context.ApiKeyUniqueId);
            }
            catch (Exception exception)
            {
                await Utilities.GlobalServices.Logger.Error_UI(exception, nameof(OnPointerReleased));
            }
        }

        /// <summary>
        /// Lifts one level of children to the top and prefixes each header. Example: [A with
        /// children X and Y, B] becomes ["Trade on X", "Trade on Y", "Trade on B"]. A is dropped,
        /// and X's own children stay under X. The headers change on the view models themselves, and
        /// the caller's list is rewritten in place.
        /// </summary>
        private static void FlattenInstrumentLinkMenuItems(List<IMenuItemViewModel> menuItems)
        {
            var flattenedMenuItems = new List<IMenuItemViewModel>();

            foreach (var menuItem in menuItems)
            {
                var childMenuItems = menuItem.MenuItems;
                if (childMenuItems != null && childMenuItems.Count > 0)
                {
                    foreach (var childMenuItem in menuItem.MenuItems)
                    {
                        childMenuItem.Header = $"Trade on {childMenuItem.Header}";
                        flattenedMenuItems.Add(childMenuItem);
                    }

                    continue;
                }

                menuItem.Header = $"Trade on {menuItem.Header}";
                flattenedMenuItems.Add(menuItem);
            }

            menuItems.Clear();
            menuItems.AddRange(flattenedMenuItems);
        }

        private void OpenInstrumentLinkMenu(IReadOnlyList<IMenuItemViewModel> menuItems)
        {
            // Opening a new menu closes the previous one, so only one link menu is open at a time.
            _instrumentLinkMenu?.Close();

            var anchor = FindMenuAnchor();
            var menu = new ContextMenu();
            foreach (var menuItem in menuItems)
            {
                menu.Items.Add(CreateMenuItem(menuItem));
            }

            _instrumentLinkMenu = menu;
            // The Closed handler clears the field and the anchor only if they still point at this
            // menu. This way an older menu closing can't detach a newer one.
            anchor.ContextMenu = menu;
            menu.Closed += (_, _) =>
            {
                if (ReferenceEquals(_instrumentLinkMenu, menu))
                {
                    _instrumentLinkMenu = null;
                }

                if (ReferenceEquals(anchor.ContextMenu, menu))
                {
                    anchor.ContextMenu = null;
                }
            };
            menu.Open(anchor);
        }

        /// <summary>
        /// Recurses into the children so that nested levels survive. The option type and the icon
        /// name go through the grid library's converters.
        /// </summary>
        private static MenuItem CreateMenuItem(IMenuItemViewModel item)
        {
            var menuItem = new MenuItem
            {
                Header = item.Header,
                Command = item.Command,
                CommandParameter = item.CommandParameter,
                IsChecked = item.IsChecked,
                ToggleType = (MenuItemToggleType)VirtualGrid.Avalonia.Converters.Convert.OptionType.Convert(item.OptionType, typeof(MenuItemToggleType), null, System.Globalization.CultureInfo.InvariantCulture),
                Icon = VirtualGrid.Avalonia.Converters.Convert.IconName.Convert(item.IconResourceName, typeof(object), null, System.Globalization.CultureInfo.InvariantCulture)
            };

            if (item.MenuItems is { Count: > 0 })
            {
                foreach (var childItem in item.MenuItems)
                {
                    menuItem.Items.Add(CreateMenuItem(childItem));
                }
            }

            return menuItem;
        }

        /// <summary>
        /// Uses the nearest PressableBorder at or above the cell, falling back to the cell itself.
        /// The null-forgiving return relies on OnPointerReleased having checked AssociatedObject
        /// first.
        /// </summary>
        private Control FindMenuAnchor()
        {
            var visual = AssociatedObject as Visual;
            while (visual != null)
            {
                if (visual is PressableBorder pressableBorder)
                {
                    return pressableBorder;
                }

                visual = visual.GetVisualParent();
            }

            return AssociatedObject!;
        }
    }
}
