/*
 * Setting the Key attached property gives a control an empty ContextMenu. Each time that menu
 * opens, it looks up the factory registered for the key, runs it with a Builder aimed at the
 * control, and moves the resulting items into itself; an unknown key or an empty result cancels
 * the opening. Builder methods append items in call order. Commands, visibility, enabled and check
 * states are read by reflection from public instance properties or parameterless methods on the
 * host objects while the menu is built, so they reflect the state at the moment of opening.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using TEMImage.Lang;
using Path = Avalonia.Controls.Shapes.Path;

namespace TEMImage.Shared.UI.ContextMenu;

/// <summary>
/// Context menus registered under string keys and attached to controls through the
/// <c>ContextMenuContainer.Key</c> attached property. A menu is built anew each time it opens, and
/// its items find their commands and states by name on the command host: the control's
/// <c>CommandHost</c> when set, then that host's data context, then the data contexts of the control
/// and its ancestors.
/// </summary>
public sealed class ContextMenuContainer
{
    /// <summary>
    /// Shared by all controls and keyed by menu key; registering a key again replaces its factory.
    /// </summary>
    private static readonly Dictionary<string, Func<Builder, Avalonia.Controls.ContextMenu>> Factories = new();

    public static readonly AttachedProperty<string?> KeyProperty =
        AvaloniaProperty.RegisterAttached<ContextMenuContainer, Control, string?>("Key");

    public static readonly AttachedProperty<object?> CommandHostProperty =
        AvaloniaProperty.RegisterAttached<ContextMenuContainer, Control, object?>("CommandHost");

    /// <summary>
    /// Runs on every change of Key on any Control, so setting or clearing the key in XAML or code
    /// attaches or removes the menu.
    /// </summary>
    static ContextMenuContainer()
    {
        KeyProperty.Changed.AddClassHandler<Control>((control, _) => Attach(control));
    }

    private ContextMenuContainer()
    {
    }

    public static string? GetKey(Control control) => control.GetValue(KeyProperty);

    public static void SetKey(Control control, string? value) => control.SetValue(KeyProperty, value);

    public static object? GetCommandHost(Control control) => control.GetValue(CommandHostProperty);

    public static void SetCommandHost(Control control, object? value) => control.SetValue(CommandHostProperty, value);

    /// <summary>Registers (or replaces) the menu built for <paramref name="key"/>.</summary>
    public static void Register(string key, Func<Builder, Avalonia.Controls.ContextMenu> build) => Factories[key] = build;

    /// <summary>
    /// Any change of key replaces the control's ContextMenu; a null or empty key removes it,
    /// including a menu that was set by other means.
    /// </summary>
    private static void Attach(Control control)
    {
        if (string.IsNullOrEmpty(GetKey(control)))
        {
            control.ContextMenu = null;
            return;
        }

        var menu = new Avalonia.Controls.ContextMenu();
        // The menu stays empty until it opens, and Fill then builds it against this control.
        menu.Opening += (_, e) => Fill(menu, control, e);
        control.ContextMenu = menu;
    }

    /// <summary>Builds the registered menu for the control and moves its items into the opening menu.</summary>
    private static void Fill(Avalonia.Controls.ContextMenu menu, Control target, CancelEventArgs e)
    {
        // Clearing first means every opening rebuilds the menu from the hosts' current state.
        menu.Items.Clear();
        if (GetKey(target) is not { } key || !Factories.TryGetValue(key, out var build))
        {
            e.Cancel = true;
            return;
        }

        // The items are copied out and cleared from the built menu before being added, because an
        // Avalonia control can belong to only one parent.
        var built = build(new Builder(target));
        var items = built.Items.Cast<object?>().ToList();
        built.Items.Clear();
        foreach (var item in items)
        {
            menu.Items.Add(item);
        }

        // If the factory produced no items, the opening is cancelled so no empty popup appears.
        e.Cancel = menu.Items.Count == 0;
    }

    /// <summary>
    /// Builds a menu's items in call order. Sections are set apart from each other by separators.
    /// </summary>
    public sealed class Builder
    {
        private readonly Control? _target;
        private readonly List<object> _items = [];
        /// <summary>
        /// False until the first Section has been composed; after that, each new Section starts
        /// with a separator. Example: Section(a) then Section(b) gives a's items, a separator, then
        /// b's items.
        /// </summary>
        private bool _sectionOpen;

        public Builder(Control? target)
        {
            _target = target;
        }

        public Avalonia.Controls.ContextMenu Build()
        {
            var menu = new Avalonia.Controls.ContextMenu();
            // Build trims leading, doubled and trailing separators before returning the menu.
            foreach (var item in TrimSeparators(_items))
            {
                menu.Items.Add(item);
            }

            return menu;
        }

        public Builder Separator()
        {
            _items.Add(new Avalonia.Controls.Separator());
            return this;
        }

        public Builder Section(Action<Builder> compose)
        {
            if (_sectionOpen)
            {
                Separator();
            }

            compose(this);
            _sectionOpen = true;
            return this;
        }

        public Builder Submenu(string header, Action<Builder> compose, string? visibleWhen = null, string? icon = null, string? disabledReason = null)
        {
            // The child builder shares the target, so submenu items resolve against the same
            // hosts.
            var sub = new Builder(_target);
            compose(sub);
            var item = NewItem(header, icon);
            foreach (var child in TrimSeparators(sub._items))
            {
                item.Items.Add(child);
            }

            ApplyVisibleWhen(item, visibleWhen);
            // A submenu whose children are all missing or were trimmed away is disabled, with
            // disabledReason as its tooltip.
            if (item.Items.Count == 0)
            {
                item.IsEnabled = false;
                ToolTip.SetTip(item, disabledReason);
            }

            return Add(item);
        }

        public Builder Item(string header, string command, string? hotkey = null, string? visibleWhen = null, string? enabledWhen = null, string? icon = null, bool hasCheckableVersion = true)
        {
            // An item with a single command; when enabledWhen is false the item is disabled with
            // no tooltip reason.
            var item = NewItem(header, icon, hotkey);
            ApplyCommands(item, [command]);
            ApplyVisibleWhen(item, visibleWhen);
            ApplyEnabledWhen(item, enabledWhen, null);
            return Add(item);
        }

        public Builder ItemWithAutoCommandHost(string header, string[] commands, string? hotkey = null, string? visibleWhen = null, string? icon = null, bool hasCheckableVersion = true)
            => Item(header, commands, hotkey, visibleWhen, icon, null);

        /// <summary>
        /// The header function is called once, when the menu is built, not when the item is shown.
        /// </summary>
        public Builder ItemWithAutoCommandHost(Func<string> header, string[] commands, string? hotkey = null, string? visibleWhen = null, string? icon = null, bool hasCheckableVersion = true)
            => Item(header(), commands, hotkey, visibleWhen, icon, null);

        public Builder ItemWithAutoCommandHost(string header, string commandPropertyName, string? icon = null)
            => Item(header, [commandPropertyName], null, null, icon, null);

        public Builder ItemWithAutoCommandHostParameter(string header, string[] commands, object? parameter)
            => Item(header, commands, null, null, null, parameter);

        public Builder ItemWithAutoCommandHostVisibleWhen(string header, string visibleWhen, string[] commands, string? icon = null)
            => Item(header, commands, null, visibleWhen, icon, null);

        public Builder ItemWithAutoCommandHostEnabledWhen(string header, string enabledWhen, string[] commands, string? hotkey = null, string? visibleWhen = null, string? icon = null, string? disabledReason = null)
        {
            Item(header, commands, hotkey, visibleWhen, icon, null);
            // This works on the last entry in the list because Item appends exactly one MenuItem.
            ApplyEnabledWhen((MenuItem)_items[^1], enabledWhen, disabledReason);
            return this;
        }

        public Builder ItemWithAutoCommandHostEnabledWhen(string header, string enabledWhen, string command, string? icon = null)
            => ItemWithAutoCommandHostEnabledWhen(header, enabledWhen, [command], icon: icon);

        public Builder CheckWithAutoCommandHost(string header, string isCheckedPath, string[] commands, string? visibleWhen = null, string? icon = null, string? enabledWhen = null, MenuItemToggleType menuItemToggleType = MenuItemToggleType.Radio, bool hasCheckableVersion = true)
        {
            var item = NewItem(header, icon);
            item.ToggleType = menuItemToggleType;
            // The check state is read once at build time. Clicking runs the command and does not
            // write back to isCheckedPath.
            item.IsChecked = ReadBool(isCheckedPath);
            ApplyCommands(item, commands);
            ApplyVisibleWhen(item, visibleWhen);
            ApplyEnabledWhen(item, enabledWhen, null);
            return Add(item);
        }

        public Builder CheckWithAutoCommandHostAndFixedParam(string header, string isCheckedPath, string[] commands, object? fixedParam)
        {
            CheckWithAutoCommandHost(header, isCheckedPath, commands);
            ((MenuItem)_items[^1]).CommandParameter = fixedParam;
            return this;
        }

        /// <summary>A palette choice: the check item with a strip of the palette's colours as its icon.</summary>
        public Builder PaletteCheckWithAutoCommandHost(string header, string isCheckedPath, string[] commands, IReadOnlyList<string> swatchHexColors)
        {
            CheckWithAutoCommandHost(header, isCheckedPath, commands);
            var swatch = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            foreach (var hex in swatchHexColors)
            {
                // Each colour becomes a 4×12 strip, so six swatch colours give a 24-pixel-wide
                // icon.
                swatch.Children.Add(new Border { Width = 4, Height = 12, Background = new SolidColorBrush(Color.Parse(hex)) });
            }

            ((MenuItem)_items[^1]).Icon = swatch;
            return this;
        }

        /// <summary>A check item that switches a boolean property of the host, with the colour of its series.</summary>
        public Builder CheckWithAutoHostAndColorIndicator(string header, string isCheckedPath, string colorResourceKey, string? enabledWhen = null)
        {
            var item = ToggleItem(header, isCheckedPath, MenuItemToggleType.CheckBox);
            var indicator = new Border { Width = 12, Height = 3 };
            // The resource is looked up for the target's current theme variant. It may hold a
            // brush or a Color; any other value, or a missing target, leaves the indicator without
            // a background.
            if (_target?.TryFindResource(colorResourceKey, _target.ActualThemeVariant, out var color) == true)
            {
                indicator.Background = color as IBrush ?? (color is Color c ? new SolidColorBrush(c) : null);
            }

            item.Icon = indicator;
            ApplyEnabledWhen(item, enabledWhen, null);
            return Add(item);
        }

        /// <summary>A check item that switches a boolean property of the host and shows the icon while it is on.</summary>
        public Builder IconCheckWithAutoHost(string header, string isCheckedPath, string? icon = null, double? iconSize = null, string? visibleWhen = null)
        {
            var item = ToggleItem(header, isCheckedPath, MenuItemToggleType.None);
            // The icon is shown only when the property reads true at build time; iconSize
            // overrides the 16-pixel default size.
            if (ReadBool(isCheckedPath) && CreateIcon(icon) is { } path)
            {
                path.Width = path.Height = iconSize ?? path.Width;
                item.Icon = path;
            }

            ApplyVisibleWhen(item, visibleWhen);
            return Add(item);
        }

        /// <summary>A submenu filled from a collection of <see cref="DynamicMenuItem"/> on the host.</summary>
        public Builder Dynamic(string header, string collectionPath, string? icon = null)
        {
            var item = NewItem(header, icon);
            // Only DynamicMenuItem entries become children, and other kinds of entry are skipped.
            // A missing collection or one with no such entries leaves the submenu disabled.
            if (Resolve(collectionPath) is IEnumerable entries)
            {
                foreach (var entry in entries.OfType<DynamicMenuItem>())
                {
                    item.Items.Add(new MenuItem { Header = entry.Header, Command = entry.Command, CommandParameter = entry.CommandParameter });
                }
            }

            item.IsEnabled = item.Items.Count > 0;
            return Add(item);
        }

        /// <summary>One item that floats a docked panel, or returns a floating one to its place.</summary>
        public Builder DockFloatToggle(string floatCmdName, string homeCmdName, string floatedIcon, string dockedIcon)
        {
            // The panel counts as floating when its window is not the desktop lifetime's
            // MainWindow. Without a desktop lifetime MainWindow is null, so any window counts as
            // floating.
            bool isFloating = _target is not null && TopLevel.GetTopLevel(_target) is Window window
                && !ReferenceEquals(window, (Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow);
            return isFloating
                ? Item(Resources.ContextMenu_Dock, [homeCmdName], null, null, dockedIcon, null)
                : Item(Resources.ContextMenu_Undock, [floatCmdName], null, null, floatedIcon, null);
        }

        /// <summary>
        /// The common path for the public overloads: the commands are bound and the parameter is
        /// set even when it is null.
        /// </summary>
        private Builder Item(string header, string[] commands, string? hotkey, string? visibleWhen, string? icon, object? parameter)
        {
            var item = NewItem(header, icon, hotkey);
            ApplyCommands(item, commands);
            item.CommandParameter = parameter;
            ApplyVisibleWhen(item, visibleWhen);
            return Add(item);
        }

        private MenuItem ToggleItem(string header, string isCheckedPath, MenuItemToggleType toggleType)
        {
            var item = NewItem(header, null);
            item.ToggleType = toggleType;
            item.IsChecked = ReadBool(isCheckedPath);
            // A click flips the bool property on the first host that declares a member with that
            // name. Nothing happens if that member is not a writable bool property.
            item.Click += (_, _) =>
            {
                if (FindMember(isCheckedPath) is ({ } owner, PropertyInfo { CanWrite: true } property) && property.PropertyType == typeof(bool))
                {
                    property.SetValue(owner, !(bool)property.GetValue(owner)!);
                }
            };
            return item;
        }

        private Builder Add(MenuItem item)
        {
            _items.Add(item);
            return this;
        }

        private MenuItem NewItem(string header, string? icon, string? hotkey = null)
        {
            var item = new MenuItem { Header = header, Icon = CreateIcon(icon) };
            if (!string.IsNullOrEmpty(hotkey))
            {
                try
                {
                    // '+' separates keys in gesture text, so a key of '+' or '-' is spelled out
                    // first. Example: "Ctrl++" becomes "Ctrl+OemPlus" and "Ctrl+-" becomes
                    // "Ctrl+OemMinus".
                    item.InputGesture = KeyGesture.Parse(hotkey.Replace("++", "+OemPlus").Replace("+-", "+OemMinus"));
                }
                catch (ArgumentException)
                {
                    // A gesture text the parser does not know is left off the item.
                }
            }

            return item;
        }

        private Path? CreateIcon(string? icon)
        {
            // The icon name must resolve, through the target's resources, to a Geometry; an empty
            // name, a missing target or any other resource gives no icon.
            if (string.IsNullOrEmpty(icon) || _target?.TryFindResource(icon, _target.ActualThemeVariant, out var geometry) != true || geometry is not Geometry data)
            {
                return null;
            }

            // The path is scaled uniformly into 16×16, and the "icon" class lets styles colour it.
            var path = new Path { Data = data, Width = 16, Height = 16, Stretch = Stretch.Uniform };
            path.Classes.Add("icon");
            return path;
        }

        /// <summary>The first named command, property holding a command, or method found on the hosts runs on click.</summary>
        private void ApplyCommands(MenuItem item, IEnumerable<string> names)
        {
            // Names are tried in order, and the first that resolves to an ICommand-valued property
            // or a parameterless method wins. FindMember stops at the first host that declares the
            // name, so a name whose member has the wrong kind there moves on to the next name, not
            // to the next host.
            foreach (var name in names)
            {
                switch (FindMember(name))
                {
                    case ({ } owner, PropertyInfo property) when property.GetValue(owner) is ICommand command:
                        item.Command = command;
                        return;
                    case ({ } owner, MethodInfo method) when method.GetParameters().Length == 0:
                        // The method is invoked by reflection on each click, without a command
                        // parameter.
                        item.Click += (_, _) => method.Invoke(owner, null);
                        return;
                }
            }

            // When no name matched, the item is disabled so it cannot be clicked with nothing to
            // run.
            item.IsEnabled = false;
        }

        private void ApplyVisibleWhen(MenuItem item, string? path)
        {
            if (path is not null)
            {
                // Only a property that reads exactly true keeps the item visible; a missing or
                // non-bool property hides it.
                item.IsVisible = ReadBool(path);
            }
        }

        private void ApplyEnabledWhen(MenuItem item, string? path, string? disabledReason)
        {
            // The tooltip is allowed on a disabled item only when a reason is given.
            if (path is not null && !ReadBool(path))
            {
                item.IsEnabled = false;
                ToolTip.SetTip(item, disabledReason);
                ToolTip.SetShowOnDisabled(item, disabledReason is not null);
            }
        }

        /// <summary>
        /// Only a boxed true counts; null, missing members and values of other types all read as
        /// false.
        /// </summary>
        private bool ReadBool(string path) => Resolve(path) is true;

        /// <summary>
        /// Only properties yield a value; if a method carries the name, the result is null.
        /// </summary>
        private object? Resolve(string name) => FindMember(name) is ({ } owner, PropertyInfo property) ? property.GetValue(owner) : null;

        /// <summary>
        /// On each host, a property takes precedence over a method, and a method must take no
        /// parameters. The first host declaring either one wins, and later hosts are not consulted.
        /// </summary>
        private (object? Owner, MemberInfo? Member) FindMember(string name)
        {
            foreach (var host in Hosts())
            {
                var type = host.GetType();
                MemberInfo? member = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                    ?? (MemberInfo?)type.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);
                if (member is not null)
                {
                    return (host, member);
                }
            }

            return (null, null);
        }

        /// <summary>
        /// The order is the explicit CommandHost, then its DataContext, then the DataContexts from
        /// the target upward. The sequence is lazy and is re-evaluated on every lookup.
        /// </summary>
        private IEnumerable<object> Hosts()
        {
            if (_target is null)
            {
                yield break;
            }

            if (GetCommandHost(_target) is { } commandHost)
            {
                yield return commandHost;
                if (commandHost is StyledElement { DataContext: { } hostContext })
                {
                    yield return hostContext;
                }
            }

            // Each step takes the logical parent and falls back to the visual parent. An inherited
            // DataContext may be yielded several times, which is harmless because the first match
            // returns.
            for (ILogical? element = _target; element is not null; element = element.LogicalParent ?? (element as Visual)?.GetVisualParent() as ILogical)
            {
                if (element is StyledElement { DataContext: { } context })
                {
                    yield return context;
                }
            }
        }

        /// <summary>
        /// Drops separators that lead or follow another separator, then drops a trailing one.
        /// Example: [Sep, A, Sep, Sep, B, Sep] becomes [A, Sep, B].
        /// </summary>
        private static IEnumerable<object> TrimSeparators(List<object> items)
        {
            object? previous = null;
            var kept = new List<object>();
            foreach (var item in items)
            {
                if (item is Avalonia.Controls.Separator && (previous is null or Avalonia.Controls.Separator))
                {
                    continue;
                }

                kept.Add(item);
                previous = item;
            }

            if (kept.Count > 0 && kept[^1] is Avalonia.Controls.Separator)
            {
                kept.RemoveAt(kept.Count - 1);
            }

            return kept;
        }
    }
}
