using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables.Fluent;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using ReactiveUI;
using VirtualGrid.Avalonia.Behaviors;
using VirtualGrid.Avalonia.ViewModels.Common;
using VirtualGrid.Avalonia.ViewModels.DataGrid;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Cells;
using VirtualGrid.Avalonia.ViewModels.DataGrid.Columns;

namespace VirtualGrid.Avalonia.Views.DataGrid.Behaviors;

/// <summary>
/// Builds the menu's items on demand from the row, cell and column found via GridContext. This
/// happens on a context request or, in kebab mode, on a Button's pointer release.
/// </summary>
public class BuildContextMenuBehavior : LegacyDisposingBehavior<Control>
{

    #region Menu

    /// <summary>
    /// Records which ItemsSource this behavior assigned, so ClearGeneratedItems can tell its own
    /// list from one set elsewhere.
    /// </summary>
    private static readonly AttachedProperty<object?> GeneratedItemsSourceProperty =
        AvaloniaProperty.RegisterAttached<BuildContextMenuBehavior, ContextMenu, object?>("GeneratedItemsSource");


    private ContextMenu? _menu;


    public static readonly DirectProperty<BuildContextMenuBehavior, ContextMenu?> MenuProperty = AvaloniaProperty.RegisterDirect<
        BuildContextMenuBehavior, ContextMenu?>(
        nameof(Menu), o => o.Menu, (o, v) => o.Menu = v);

    [ResolveByName]
    public ContextMenu? Menu
    {
        get => _menu;
        set => SetAndRaise(MenuProperty, ref _menu, value);
    }

    #endregion

    public static readonly DirectProperty<BuildContextMenuBehavior, bool> KebabModeProperty = AvaloniaProperty.RegisterDirect<
        BuildContextMenuBehavior, bool>(
        nameof(KebabMode), o => o.KebabMode, (o, v) => o.KebabMode = v);

    private bool _kebabMode;
    /// <summary>
    /// Makes the kebab-specific behavior configurable.
    /// 
    /// This means we will:
    /// - Expect the AssociatedObject to be a Button control which supports Flyout
    /// - When released, open the context menu
    /// </summary>
    public bool KebabMode
    {
        get => _kebabMode;
        set => SetAndRaise(KebabModeProperty, ref _kebabMode, value);
    }

    /// <summary>
    /// Set when a press closes the open menu, so the following pointer release doesn't reopen it.
    /// </summary>
    private bool _suppressNextRelease = false;

    protected override void OnAttached(System.Reactive.Disposables.CompositeDisposable disposables)
    {
        AssociatedObject?.AddDisposableHandler(
                             Control.ContextRequestedEvent, AssociatedObjectOnContextRequested, handledEventsToo: false)
                         .DisposeWith(disposables);
        AssociatedObject?.AddDisposableHandler(
                             InputElement.PointerReleasedEvent, AssociatedObjectOnPointerReleased, handledEventsToo: false)
                         .DisposeWith(disposables);
        AssociatedObject?.AddDisposableHandler(
                             InputElement.PointerPressedEvent, AssociatedObjectOnPointerPressed, handledEventsToo: false)
                         .DisposeWith(disposables);
    }

    private void AssociatedObjectOnContextRequested(object? sender, ContextRequestedEventArgs e)
    {
        if (AssociatedObject is null || Menu is null)
            // Let default behaviour do its thing.
            return;
        
        var createdItems = TryBuildMenu(out var handled);
        // Items built: leave unhandled so the default context menu opens with them. Nothing built:
        // swallow the request so an empty menu doesn't open.
        if (!createdItems && handled)
            e.Handled = true;
    }

    private void AssociatedObjectOnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!KebabMode || AssociatedObject is not Button associatedObject || Menu is null)
            return;
                
        // The matching press just closed the menu; consuming this release keeps it closed.
        if (_suppressNextRelease)
        {
            _suppressNextRelease = false;
            return;
        }
            
        var createdItems = TryBuildMenu(out var handled);
        if (createdItems)
        {
            Menu.Open(associatedObject);
            e.Handled = true;
        }
        else if (handled)
        {
            // Prevent Button from opening its menu if we failed to do our thing.
            e.Handled = true;
        }
    }

    private void AssociatedObjectOnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!KebabMode || AssociatedObject is not Button || Menu is null)
            return;

        // This is here for 2 reasons. One: The buttons allow context menus by default, we want to control kebab behaviour.
        // Two: preserve the normal behaviour of VS kebab menus or Office menus: click once to open, click again 
        //      (outside of the menu too) to close. Press-handling is only followed by a release if the cursor is in the same coords.
        //      Handling the press event overrides default flyout behaviour but that's fine, because we want the open and close behaviours
        //      to be consistent. Also all the default behaviours don't quite work yet I think it's fine to go for a simple solution for now!
        if (Menu.IsOpen)
        {
            Menu.Close();
            _suppressNextRelease = true;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns true only when Menu.ItemsSource now holds at least one item. With false,
    /// handled=true means the caller should block the default menu; handled=false (no object or
    /// menu) leaves default behaviour alone.
    /// </summary>
    private bool TryBuildMenu(out bool handled)
    {
        handled = false;
        if (AssociatedObject is null || Menu is null)
            return false;

        var menuItems = Enumerable.Empty<IMenuItemViewModel>();
        var context = GridContext.FromControl(AssociatedObject);
        var dataGridViewModel = context.DataGridContext;
        // Disabled menus return before ItemsSource is touched, so whatever list the menu had stays
        // assigned but is never shown.
        if (dataGridViewModel is not null &&
           (context.RepresentsColumnHeader && !dataGridViewModel.Settings.ColumnHeaderContextMenusEnabled
            || context.RepresentsCell && !dataGridViewModel.Settings.CellContextMenusEnabled))
        {
            handled = true;
            return false;
        }

        if (context.RepresentsColumnHeader)
        {
            menuItems = ((ColumnSettingsViewModel?)context.ColumnSettings)?.BuildMenuItems(context) ?? Enumerable.Empty<IMenuItemViewModel>();
        }
        else
        {
            // The command captures this build's context, so it copies the cell that was clicked
            // when the menu was built. SetTextAsync is not awaited.
            var copyCellItem = new MenuItemViewModelImpl
            {
                Header = "Copy Cell Value",
                IconResourceName = "iconCopy",
                Command = ReactiveCommand.Create(() =>
                {
                    if (context.CellContext is { } value)
                    {
                        // A context that is not a CellViewModelBase falls back to ToString(); a
                        // null result copies nothing.
                        var text = value is not CellViewModelBase cell
                            ? value.ToString()
                            : cell.GetCellValueAsString();
                        if (text is not null)
                            TopLevel.GetTopLevel(AssociatedObject)?.Clipboard?.SetTextAsync(text);
                    }
                }),
            };

            // Resulting order is row items, separator, cell items, separator, copy item,
            // separator, column items. Each group is only added when non-empty.
            if (context.RowContext is IMenuItemsProvider rowProvider)
            {
                var rowMenuItems = rowProvider.BuildMenuItems(context)
                                              .ToArray();
                if (rowMenuItems.Any())
                    menuItems = menuItems.Concat(rowMenuItems)
                                         .Concat([MenuItemViewModelImpl.Separator]);
            }

            // When the cell context is the row object itself, its items were already added as row
            // items.
            if (!ReferenceEquals(context.RowContext, context.CellContext) &&
                context.CellContext is IMenuItemsProvider cellProvider)
            {
                var cellMenuItems = cellProvider.BuildMenuItems(context)
                                                .ToArray();
                if (cellMenuItems.Any())
                    menuItems = menuItems.Concat(cellMenuItems)
                                         .Concat([MenuItemViewModelImpl.Separator]);
            }

            if (context.CellContext is not CellViewModelBase cellViewModelBase ||
                !ReferenceEquals(cellViewModelBase.UntypedValue, context.RowContext))
            {
                // Saves doing a duplicate copy item when right-clicking on the cell containing the Check Mark checkbox!
                menuItems = menuItems.Concat([copyCellItem]);
            }

            var columnMenuItems = context.ColumnContext?.ColumnSettings?.BuildMenuItems(context)
                                         .ToArray();
            if (columnMenuItems is { Length: > 0 })
            {
                menuItems = menuItems.Concat([MenuItemViewModelImpl.Separator])
                                     .Concat(columnMenuItems);
            }
        }

        // Only trailing separators are stripped: e.g. [row items, Separator] with no copy or
        // column items ends as just the row items.
        var items = menuItems?.ToList() ?? [];
        while (items.LastOrDefault() == MenuItemViewModelImpl.Separator)
            items.RemoveAt(items.Count - 1);
        if (items.Any())
        {
            SetGeneratedItems(Menu, items);
            return true;
        }

        // An empty result clears ItemsSource, so items from an earlier click can't appear.
        SetGeneratedItems(Menu, null);
        handled = true;
        return false;
    }

    /// <summary>
    /// ItemsSource and the marker property must be set together, or ClearGeneratedItems can't
    /// recognise the list.
    /// </summary>
    internal static void SetGeneratedItems(ContextMenu menu, IEnumerable? items)
    {
        menu.ItemsSource = items;
        menu.SetValue(GeneratedItemsSourceProperty, items);
    }

    internal static void ClearGeneratedItems(ContextMenu menu)
    {
        
        var generatedItemsSource = menu.GetValue(GeneratedItemsSourceProperty);
        if (generatedItemsSource is null)
            return;

        // If ItemsSource was replaced after generation, the replacement is left in place and only
        // the marker is reset.
        if (ReferenceEquals(menu.ItemsSource, generatedItemsSource))
            menu.ItemsSource = null;
        menu.SetValue(GeneratedItemsSourceProperty, null);
    }
}
