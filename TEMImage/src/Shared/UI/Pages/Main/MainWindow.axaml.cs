/*
 * Hosts the application's main window and ties its docking layout, platform chrome and menus
 * together. The constructor builds the layout through the injected DockFactory, hooks
 * window-state, layout and factory events, and the Closed handler releases those hooks again.
 * Window-state changes drive header and dock padding, while each DockRoot layout pass queues one
 * coalesced refresh that recomputes edge margins on the tool cards. On macOS the window extends
 * its client area under the title bar and builds a native menu; InstallMacNativeMenu needs a
 * MainWindowViewModel as DataContext. Reset-layout, about, third-party-license and overlay actions
 * are routed through small handlers near the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Dock.Avalonia.Controls;
using Dock.Model.Controls;
using Dock.Model.Core;
using FluentThemeAvalonia.Toolkit;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using TEMImage.Shared.ApplicationSettings.Interfaces;
using TEMImage.Shared.UI.Docking;
using TEMImage.Shared.UI.Settings;
using TEMImage.Shared.UI.Shortcuts;
using TEMImage.Shared.UI.ThirdPartyLicenses;
using TEMImage.Shared.UI.Windowing;

namespace TEMImage.Shared.UI.Pages.Main
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The same height is used as the title-bar height hint and as TopPanel's header height, so
        /// the custom header lines up with the area the system gives up.
        /// </summary>
        private const double MacHeaderHeight = 24;
        private const double MacHeaderActionButtonSize = 18;

        /// <summary>
        /// Builds, resets and measures the dock layout and raises the undock and explorer-collapse
        /// events; those handlers are attached in the constructor and detached on Closed.
        /// </summary>
        private readonly DockFactory _factory;
        private readonly IDisposable _nativeWindowStylesRegistration;
        private readonly IDisposable _windowStateSubscription;
        /// <summary>
        /// Chosen in UpdateWindowStateSpacing by whether the window is maximized; all these spacing
        /// values are read once from application resources in the constructor.
        /// </summary>
        private readonly Thickness _maximizedHeaderDragRegionMargin;
        private readonly Thickness _defaultHeaderDragRegionMargin;
        private readonly Thickness _macHeaderPadding = new(2, 0, 10, 0);
        private readonly ISettingReader<KeyboardShortcutSettings> _shortcutSettings;
        private readonly IMainDockLayoutRegistry _mainDockLayoutRegistry;
        private readonly Thickness _maximizedDockSurfacePadding;
        private readonly Thickness _defaultDockSurfacePadding;
        /// <summary>
        /// Per side, a tool card uses the window-edge value when it touches the main window's
        /// border and the inner value otherwise.
        /// </summary>
        private readonly Thickness _dockCardWindowEdgeMargin;
        private readonly Thickness _dockCardInnerEdgeMargin;
        /// <summary>
        /// Cached macOS menu state: the built menu, its Open Recent item, and the view model the
        /// menu's commands were bound to.
        /// </summary>
        private NativeMenu? _macNativeMenu;
        private NativeMenuItem? _macOpenRecentMenuItem;
        private MainWindowViewModel? _macNativeMenuViewModel;
        /// <summary>
        /// True from the moment a dock refresh is posted until it starts running, so a burst of
        /// LayoutUpdated events queues only one refresh.
        /// </summary>
        private bool _dockLayoutRefreshQueued;
        public MainWindow(DockFactory factory, ISettingReader<KeyboardShortcutSettings> shortcutSettings, IMainDockLayoutRegistry mainDockLayoutRegistry)
        {
            // Attached before InitializeComponent; the returned registration is disposed when the
            // window closes.
            _nativeWindowStylesRegistration = WindowChrome.AttachNativeTaskbarStyles(this);
            InitializeComponent();
            // Assembled from four separate spacing values, whereas the other spacings are read as
            // ready-made Thickness resources.
            _maximizedHeaderDragRegionMargin = CreateThicknessFromResources(
                "Space.ExtraSmall",
                "Space.Small",
                "Space.ExtraSmall",
                "Space.Zero");
            _defaultHeaderDragRegionMargin = GetThicknessResource("Thickness.Margin.None");
            _maximizedDockSurfacePadding = GetThicknessResource("Thickness.Padding.Medium");
            _defaultDockSurfacePadding = GetThicknessResource("Thickness.Padding.XSmall");
            _dockCardWindowEdgeMargin = GetThicknessResource("Thickness.Margin.XSmall");
            _dockCardInnerEdgeMargin = GetThicknessResource("Thickness.Margin.None");
            // Runs after InitializeComponent because it sets properties on TopPanel and TopMenu;
            // the spacing call then applies the initial window state before the subscription
            // handles later changes.
            ApplyPlatformChrome();
            UpdateWindowStateSpacing();
            Activated += (_, _) => MacNativeMenuRefresh.AfterActivation();
            _windowStateSubscription = this.GetObservable(WindowStateProperty).Subscribe(
                new Avalonia.Reactive.AnonymousObserver<WindowState>(_ => UpdateWindowStateSpacing()));
            _factory = factory;
            _shortcutSettings = shortcutSettings;
            _mainDockLayoutRegistry = mainDockLayoutRegistry;
            // Options are handed to the factory before the host-window factory is set, so floating
            // windows are created with the same dock manager options as the main dock.
            _factory.UseDockManagerOptions(DockRoot.DockManagerOptions);
            DockRoot.HostWindowFactory = () => _factory.CreateHostWindow(DockRoot.DockManagerOptions);

            // The layout is created, then DockRoot gets its factory and layout, and only then is
            // InitLayout run on the layout DockRoot now holds.
            var layout = _factory.CreateLayout();
            DockRoot.Factory = _factory;
            DockRoot.Layout = layout;

            _factory.InitLayout(layout);
            // Lets other code reset the main layout through the registry; unregistered on Closed.
            _mainDockLayoutRegistry.RegisterMainLayoutReset(ResetMainLayoutFromDockRoot);
            DockRoot.LayoutUpdated += OnDockRootLayoutUpdated;

            _factory.AllPrimaryUndockedChanged += OnAllPrimaryUndockedChanged;
            // Tunnel routing lets the window see key presses before the focused child control
            // handles them.
            AddHandler(KeyDownEvent, OnShortcutKeyDown, RoutingStrategies.Tunnel);
            _factory.ProjectExplorerCollapsedChanged += OnProjectExplorerCollapsedChanged;
            // The collapse event only reports later changes, so the button is set to the current
            // state here.
            SetProjectExplorerExpandButtonVisible(_factory.IsProjectExplorerCollapsed);
            // Releases the subscriptions and handlers registered above, so the factory, registry
            // and DockRoot no longer call into a closed window.
            Closed += (_, _) =>
            {
                _windowStateSubscription.Dispose();
                _nativeWindowStylesRegistration.Dispose();
                DockRoot.LayoutUpdated -= OnDockRootLayoutUpdated;
                _mainDockLayoutRegistry.UnregisterMainLayoutReset();
                _factory.AllPrimaryUndockedChanged -= OnAllPrimaryUndockedChanged;
                _factory.ProjectExplorerCollapsedChanged -= OnProjectExplorerCollapsedChanged;
                RemoveHandler(KeyDownEvent, OnShortcutKeyDown);
            };
        }

        private void ApplyPlatformChrome()
        {
            // macOS keeps its traffic lights and cedes the whole title area to the app content.
            if (!OperatingSystem.IsMacOS())
            {
                return;
            }

            // Keeps only the system border and traffic lights, and extends the client area so
            // TopPanel draws the header inside the title-bar strip.
            SystemDecorations = SystemDecorations.BorderOnly;
            ExtendClientAreaToDecorationsHint = true;
            ExtendClientAreaChromeHints = ExtendClientAreaChromeHints.NoChrome;
            ExtendClientAreaTitleBarHeightHint = MacHeaderHeight;

            // The macOS header shows no title text or icon and uses Mac-style caption buttons
            // sized to fit the 24pt strip.
            TopPanel.HeaderTitleContent = null;
            TopPanel.HeaderTitle = string.Empty;
            TopPanel.HeaderHeight = MacHeaderHeight;
            TopPanel.HeaderPadding = _macHeaderPadding;
            TopPanel.ActionButtonSize = MacHeaderActionButtonSize;
            TopPanel.ShowIcon = false;
            TopPanel.ShowMinimizeButton = true;
            TopPanel.ShowMaximizeButton = true;
            TopPanel.ShowCloseButton = true;
            TopPanel.IsWindowDragEnabled = true;
            TopPanel.UseMacCaptionButtons = true;
            // The macOS main menu supplies the application commands, so the in-app menu is not rendered.
            TopMenu.IsVisible = false;

            // Applies the full-screen rule once for the state the window starts in.
            UpdateMacFullScreenChrome();
        }

        /// <summary>
        /// Does nothing off macOS or when DataContext is not a MainWindowViewModel. Repeated calls
        /// with the same view model reuse the cached menu, refresh Open Recent and reattach the
        /// menu only if the window holds a different one.
        /// </summary>
        public void InstallMacNativeMenu()
        {
            if (!OperatingSystem.IsMacOS() || DataContext is not MainWindowViewModel viewModel)
            {
                return;
            }

            // Compared by reference: the menu's commands are bound to the view model at build
            // time, so a new view model instance needs a newly built menu.
            if (_macNativeMenu is null || !ReferenceEquals(_macNativeMenuViewModel, viewModel))
            {
                _macNativeMenu = BuildMacNativeMenu(viewModel);
                _macNativeMenuViewModel = viewModel;
            }

            if (_macOpenRecentMenuItem is not null)
            {
                UpdateMacOpenRecentMenuState(viewModel, _macOpenRecentMenuItem);
            }

            if (NativeMenu.GetMenu(this) != _macNativeMenu)
            {
                NativeMenu.SetMenu(this, _macNativeMenu);
            }
        }

        /// <summary>
        /// Builds File, Options, View and Help submenus. As a side effect it replaces
        /// _macOpenRecentMenuItem. Items created with this as parameter pass the window as
        /// CommandParameter; the others pass none.
        /// </summary>
        private NativeMenu BuildMacNativeMenu(MainWindowViewModel viewModel)
        {
            var menu = new NativeMenu();

            _macOpenRecentMenuItem = CreateSubMenu(Lang.Resources.Menu_OpenRecent);
            // Repopulates Open Recent whenever the native menu raises NeedsUpdate, using the view
            // model captured when this menu was built.
            menu.NeedsUpdate += (_, _) => UpdateMacOpenRecentMenuState(viewModel, _macOpenRecentMenuItem);

            menu.Items.Add(CreateSubMenu(Lang.Resources.Menu_File,
                CreateCommandItem(Lang.Resources.Menu_NewDatabase, viewModel.NewDatabaseCommand, this),
                CreateCommandItem(Lang.Resources.Menu_OpenDatabase, viewModel.OpenDatabaseCommand, this),
                CreateCommandItem(Lang.Resources.Menu_RevealInExplorer, viewModel.OpenDatabaseInExplorerCommand),
                _macOpenRecentMenuItem,
                new NativeMenuItemSeparator(),
                CreateCommandItem(Lang.Resources.Menu_ImportToDatabase, viewModel.ImportFolderCommand, this),
                new NativeMenuItemSeparator(),
                CreateSubMenu(Lang.Resources.Menu_Export,
                    CreateCommandItem(Lang.Resources.Menu_ExportData, viewModel.ExportDataCommand, this),
                    CreateCommandItem(Lang.Resources.Menu_ExportModel, viewModel.ExportModelCommand, this)),
                new NativeMenuItemSeparator(),
                CreateCommandItem(Lang.Resources.Menu_Preferences, viewModel.OpenSettingsDialogCommand, this),
                new NativeMenuItemSeparator(),
                CreateClickItem(Lang.Resources.Menu_Exit, Close)));

            menu.Items.Add(CreateSubMenu(Lang.Resources.Options,
                CreateCommandItem(Lang.Resources.Menu_UpdateDEM, viewModel.ApplyDEMCommand),
                new NativeMenuItemSeparator(),
                CreateCommandItem(Lang.Resources.Menu_BulkProcessing, viewModel.OpenBulkProcessingCommand)));

            menu.Items.Add(CreateSubMenu(Lang.Resources.Menu_View,
                CreateCommandItem(Lang.Resources.Menu_NewPlottingWindow, viewModel.OpenNewPlottingWindowCommand),
                CreateCommandItem(Lang.Resources.ContextMenu_SingleSoundingView, viewModel.OpenSingleSoundingCommand),
                CreateCommandItem(Lang.Resources.ProjectExplorer_ProviderSettings, viewModel.OpenBasemapManagerCommand, this),
                CreateClickItem(Lang.Resources.MainWindow_ResetLayoutTooltip, () => ResetLayoutAsync())));

            menu.Items.Add(CreateSubMenu(Lang.Resources.Menu_Help,
                CreateCommandItem(Lang.Resources.Updater_CheckForUpdateButton, viewModel.ShowUpdateDialogCommand, this),
                new NativeMenuItemSeparator(),
                CreateCommandItem(Lang.Resources.Startup_UserGuide, viewModel.OpenUserGuideCommand),
                new NativeMenuItemSeparator(),
                CreateCommandItem(Lang.Resources.Menu_License, viewModel.ShowLicenseSettings, this),
                CreateCommandItem(Lang.Resources.Menu_ContactSupport, viewModel.ContactSupportCommand),
                CreateClickItem(Lang.Resources.Menu_About, OpenAboutPage),
                CreateClickItem(Lang.Resources.Menu_ThirdPartyLicenses, () => _ = ShowThirdPartyLicensesAsync())));

            // Fills Open Recent once so the menu is complete before it is first shown.
            UpdateMacOpenRecentMenuState(viewModel, _macOpenRecentMenuItem);
            return menu;
        }

        /// <summary>
        /// Skips an item without a submenu; otherwise resets the header, enables the item only when
        /// recent workspaces exist, and rebuilds the submenu from the view model's current
        /// recent-workspace items.
        /// </summary>
        private static void UpdateMacOpenRecentMenuState(MainWindowViewModel viewModel, NativeMenuItem openRecentMenuItem)
        {
            if (openRecentMenuItem.Menu is null)
            {
                return;
            }

            openRecentMenuItem.Header = Lang.Resources.Menu_OpenRecent;
            openRecentMenuItem.IsEnabled = viewModel.HasRecentWorkspaces;
            openRecentMenuItem.Menu.Items.Clear();

            foreach (var item in viewModel.RecentWorkspaceMenuItems)
            {
                // An entry whose header is "-" is turned into a native separator instead of a
                // clickable item.
                if (item.Header == "-")
                {
                    openRecentMenuItem.Menu.Items.Add(new NativeMenuItemSeparator());
                    continue;
                }

                // Enabled state is a snapshot of CanExecute at update time; an entry with a null
                // Command stays enabled, and a null header becomes empty text.
                openRecentMenuItem.Menu.Items.Add(new NativeMenuItem
                {
                    Header = item.Header ?? string.Empty,
                    Command = item.Command,
                    CommandParameter = item.CommandParameter,
                    ToolTip = item.Header ?? string.Empty,
                    IsEnabled = item.Command?.CanExecute(item.CommandParameter) ?? true
                });
            }
        }

        /// <summary>
        /// With no items it returns an empty submenu, which is how Open Recent starts before it is
        /// filled.
        /// </summary>
        private static NativeMenuItem CreateSubMenu(string header, params NativeMenuItemBase[] items)
        {
            var menuItem = new NativeMenuItem
            {
                Header = header,
                Menu = new NativeMenu()
            };

            foreach (var item in items)
            {
                menuItem.Menu!.Items.Add(item);
            }

            return menuItem;
        }

        private static NativeMenuItem CreateCommandItem(string header, System.Windows.Input.ICommand command, object? commandParameter = null)
        {
            return new NativeMenuItem
            {
                Header = header,
                Command = command,
                CommandParameter = commandParameter
            };
        }

        /// <summary>
        /// Wraps a plain Action for entries that are not backed by an ICommand.
        /// </summary>
        private static NativeMenuItem CreateClickItem(string header, Action action)
        {
            var menuItem = new NativeMenuItem
            {
                Header = header
            };
            menuItem.Click += (_, _) => action();
            return menuItem;
        }

        /// <summary>
        /// On macOS only the full-screen rule applies. Elsewhere, e.g. a maximized window gets the
        /// maximized drag margin and Thickness.Padding.Medium around the dock, and a normal window
        /// gets no drag margin and Thickness.Padding.XSmall.
        /// </summary>
        private void UpdateWindowStateSpacing()
        {
            if (OperatingSystem.IsMacOS())
            {
                UpdateMacFullScreenChrome();
                return;
            }

            var isMaximized = WindowState == WindowState.Maximized;
            TopPanel.HeaderDragRegionMargin = isMaximized ? _maximizedHeaderDragRegionMargin : _defaultHeaderDragRegionMargin;
            DockSurfaceBorder.Padding = isMaximized ? _maximizedDockSurfacePadding : _defaultDockSurfacePadding;
        }

        /// <summary>
        /// Called both during chrome setup and on every window-state change, so the header
        /// reappears when full screen ends.
        /// </summary>
        private void UpdateMacFullScreenChrome()
        {
            // In full screen macOS already paints its menu-bar height strip; keeping the 24pt header would draw a
            // second band, so collapse it while the window is full screen.
            TopPanel.IsVisible = !WindowChrome.IsFullScreen(this);
        }

        /// <summary>
        /// Arguments follow Thickness order: left, top, right, bottom.
        /// </summary>
        private static Thickness CreateThicknessFromResources(
            string leftResourceKey,
            string topResourceKey,
            string rightResourceKey,
            string bottomResourceKey)
        {
            return new Thickness(
                GetDoubleResource(leftResourceKey),
                GetDoubleResource(topResourceKey),
                GetDoubleResource(rightResourceKey),
                GetDoubleResource(bottomResourceKey));
        }

        /// <summary>
        /// Application.Current must exist and the key must resolve to a boxed double; a missing key
        /// or a value of another type makes the cast throw.
        /// </summary>
        private static double GetDoubleResource(string resourceKey)
        {
            return (double)Avalonia.Application.Current!.FindResource(resourceKey)!;
        }

        private static Thickness GetThicknessResource(string resourceKey)
        {
            return (Thickness)Avalonia.Application.Current!.FindResource(resourceKey)!;
        }

        private void OnDockRootLayoutUpdated(object? sender, EventArgs e)
        {
            QueueDockLayoutRefresh();
        }

        /// <summary>
        /// The flag is cleared at the start of the posted callback, so a layout pass raised by the
        /// refresh itself queues a new refresh. Render priority lets the refresh run once the
        /// pending layout work has been processed.
        /// </summary>
        private void QueueDockLayoutRefresh()
        {
            if (_dockLayoutRefreshQueued)
            {
                return;
            }

            _dockLayoutRefreshQueued = true;

            Dispatcher.UIThread.Post(() =>
            {
                _dockLayoutRefreshQueued = false;

                // If the dock is no longer attached to a visual root, e.g. after the window
                // closed, there is nothing to measure.
                if (DockRoot.GetVisualRoot() is null)
                {
                    return;
                }

                // Re-evaluate root edge margins from the factory. This handles restored/reset layouts
                // and captures bounds once the dock has measured and arranged its final size.
                _factory.RefreshMainWindowEdgeMargins(DockRoot.Layout);
                // Card margins are derived from the models' edge sides, so they are updated right
                // after the factory recomputes them.
                UpdateDockCardEdgeMargins();
            }, DispatcherPriority.Render);
        }

        /// <summary>
        /// Walks every tool control under DockRoot and assigns a margin only when it differs, so a
        /// refresh that changes nothing leaves the cards untouched.
        /// </summary>
        private void UpdateDockCardEdgeMargins()
        {
            foreach (var toolControl in DockRoot.GetVisualDescendants().OfType<ToolControl>())
            {
                var cardBorder = FindToolCardBorder(toolControl);
                if (cardBorder is null)
                {
                    continue;
                }

                var sides = GetToolControlMainWindowEdgeSides(toolControl);
                var margin = CreateDockCardWindowEdgeMargin(sides);
                if (cardBorder.Margin != margin)
                {
                    cardBorder.Margin = margin;
                }
            }
        }

        /// <summary>
        /// Edges on the main window's border get the window-edge margin, inner edges the inner one.
        /// </summary>
        private Thickness CreateDockCardWindowEdgeMargin(MainWindowDockEdge sides) => new(
            sides.HasFlag(MainWindowDockEdge.Left) ? _dockCardWindowEdgeMargin.Left : _dockCardInnerEdgeMargin.Left,
            sides.HasFlag(MainWindowDockEdge.Top) ? _dockCardWindowEdgeMargin.Top : _dockCardInnerEdgeMargin.Top,
            sides.HasFlag(MainWindowDockEdge.Right) ? _dockCardWindowEdgeMargin.Right : _dockCardInnerEdgeMargin.Right,
            sides.HasFlag(MainWindowDockEdge.Bottom) ? _dockCardWindowEdgeMargin.Bottom : _dockCardInnerEdgeMargin.Bottom);

        /// <summary>
        /// Returns the first descendant Border named PART_Border, or null when the control has
        /// none, e.g. before its template is applied.
        /// </summary>
        private static Border? FindToolCardBorder(ToolControl toolControl)
        {
            return toolControl.GetVisualDescendants()
                .OfType<Border>()
                .FirstOrDefault(border => border.Name == "PART_Border");
        }

        /// <summary>
        /// Uses the tool control's own DataContext first; only when that reports no edge does it OR
        /// together the edges of every descendant's DataContext. Example: children reporting Left
        /// and Top yield Left|Top.
        /// </summary>
        private static MainWindowDockEdge GetToolControlMainWindowEdgeSides(ToolControl toolControl)
        {
            var sides = GetMainWindowEdgeSides(toolControl.DataContext);
            if (sides != MainWindowDockEdge.None)
            {
                return sides;
            }

            foreach (var control in toolControl.GetVisualDescendants().OfType<Control>())
            {
                sides |= GetMainWindowEdgeSides(control.DataContext);
            }

            return sides;
        }

        /// <summary>
        /// Recursive: a DockableWithCommands reports its own sides, a dock unites the sides of its
        /// visible children, and anything else gives None. Example: a dock whose children report
        /// Left and Bottom gives Left|Bottom; a dock with null or empty VisibleDockables gives
        /// None.
        /// </summary>
        private static MainWindowDockEdge GetMainWindowEdgeSides(object? model)
        {
            if (model is DockableWithCommands dockableWithCommands)
            {
                return dockableWithCommands.MainWindowEdgeSides;
            }

            if (model is not IDock dock)
            {
                return MainWindowDockEdge.None;
            }

            var sides = MainWindowDockEdge.None;
            if (dock.VisibleDockables is null)
            {
                return sides;
            }

            foreach (var child in dock.VisibleDockables)
            {
                sides |= GetMainWindowEdgeSides(child);
            }

            return sides;
        }

        /// <summary>
        /// The change is posted to the UI dispatcher, so the overlay updates after the current UI
        /// work whichever thread raised the event; a missing overlay is ignored.
        /// </summary>
        private void OnAllPrimaryUndockedChanged(bool allUndocked)
        {
            Dispatcher.UIThread.Post(() =>
            {
                var overlay = this.FindControl<Border>("AllUndockedOverlay");
                if (overlay is not null)
                {
                    overlay.IsVisible = allUndocked;
                }
            });
        }

        private void OnProjectExplorerCollapsedChanged(bool isCollapsed)
        {
            Dispatcher.UIThread.Post(() => SetProjectExplorerExpandButtonVisible(isCollapsed));
        }

        /// <summary>
        /// Looked up by name on each call; a missing button is ignored.
        /// </summary>
        private void SetProjectExplorerExpandButtonVisible(bool isVisible)
        {
            var expandButton = this.FindControl<Button>("ProjectExplorerExpandButton");
            if (expandButton is not null)
            {
                expandButton.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// Marks the click handled so it does not bubble to parent controls after expanding the
        /// explorer.
        /// </summary>
        private void OnProjectExplorerExpandButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            _factory.ExpandProjectExplorer();
            e.Handled = true;
        }

        /// <summary>
        /// async void because it is an event handler; the event is marked handled before awaiting.
        /// </summary>
        private async void OnResetLayoutButtonClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            e.Handled = true;
            await ResetLayoutAsync();
        }

        /// <summary>
        /// Reads the shortcut settings on each key press, so changed shortcuts take effect without
        /// rebuilding the handler.
        /// </summary>
        private void OnShortcutKeyDown(object? sender, KeyEventArgs e)
        {
            UI.Shortcuts.KeyboardShortcutHandler.TryHandleResetLayoutShortcut(
                e,
                _shortcutSettings.Value,
                () => ResetLayoutAsync());
        }

        /// <summary>
        /// If the layout is already default it only reports that; otherwise it resets it first. The
        /// tip is anchored to the View menu and is skipped when that control cannot be found.
        /// </summary>
        private async Task ResetLayoutAsync()
        {
            var anchor = this.FindControl<MenuItem>("ViewMenu");

            string message;
            if (_factory.IsLayoutDefault(DockRoot))
            {
                message = Lang.Resources.Layout_AlreadyDefaultNotification;
            }
            else
            {
                _factory.ResetLayout(DockRoot);
                message = Lang.Resources.Layout_ResetNotification;
            }

            // Let the closed View dropdown settle before re-anchoring the tip, otherwise it
            // snaps to the control's stale prior position.
            await Task.Yield();

            if (anchor is not null)
            {
                await BubbleTip.Show(anchor, message);
            }
        }

        /// <summary>
        /// Registry callback: resets without the default-layout check or notification, and always
        /// reports success.
        /// </summary>
        private bool ResetMainLayoutFromDockRoot()
        {
            _factory.ResetLayout(DockRoot);
            return true;
        }

        private void AboutTemimageClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            OpenAboutPage();
        }

        /// <summary>
        /// Opens a fixed web page through the shell; UseShellExecute is required for a URL to open
        /// in the default browser on .NET.
        /// </summary>
        private static void OpenAboutPage()
        {
            string url = "https://www.vendor.example/about-us/";
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        private void OnExitClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Close();
        }

        private async void ThirdPartyLicensesClick(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            await ShowThirdPartyLicensesAsync();
        }

        /// <summary>
        /// Shows the licenses modally, owned by this window, with a fresh view model on each call.
        /// </summary>
        private async Task ShowThirdPartyLicensesAsync()
        {
            var view = new TEMImage.Shared.UI.ThirdPartyLicenses.Views.ThirdPartyLicensesView
            {
                DataContext = new ThirdPartyLicensesViewModel()
            };

            await view.ShowDialog(this);
        }

        /// <summary>
        /// Shows or hides the overlay looked up by name; a missing overlay is ignored.
        /// </summary>
        public void SetStartupModalOverlayVisible(bool isVisible)
        {
            var overlay = this.FindControl<Border>("StartupModalOverlay");
            if (overlay is not null)
            {
                overlay.IsVisible = isVisible;
            }
        }

        /// <summary>
        /// The processing overlay is the same StartupModalOverlay, so either call changes the
        /// other's visibility.
        /// </summary>
        public void SetProcessingOverlayVisible(bool isVisible)
        {
            SetStartupModalOverlayVisible(isVisible);
        }
    }
}
