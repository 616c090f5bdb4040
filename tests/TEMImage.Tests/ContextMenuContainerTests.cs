/*
 * Registers menus by key, opens them on a shown control that carries that key, and checks how
 * items bind to the control's data context by member name: commands run, check items reflect and
 * toggle booleans, and missing or false members disable items. Each test registers under its own
 * key.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using CommunityToolkit.Mvvm.Input;
using TEMImage.Shared.UI.ContextMenu;

namespace TEMImage.Tests;

public class ContextMenuContainerTests
{
    /// <summary>
    /// The data context the menus bind to: RunCommand builds a new command on each read, all
    /// counting into Runs; IsGridSelected is always true and CanOpen always false.
    /// </summary>
    public sealed class Host
    {
        public int Runs { get; private set; }
        public IRelayCommand RunCommand => new RelayCommand(() => Runs++);
        public bool ShowLow { get; set; }
        public bool IsGridSelected => true;
        public bool CanOpen => false;
    }

    /// <summary>
    /// Shows the target first, gives it the key, then raises the context request the container
    /// answers; the items returned are the menu items found in the target's ContextMenu.
    /// </summary>
    private static List<MenuItem> OpenMenu(string key, object host)
    {
        var target = new Border { DataContext = host };
        var window = new Window { Content = target };
        window.Show();
        ContextMenuContainer.SetKey(target, key);
        target.RaiseEvent(new ContextRequestedEventArgs());
        return target.ContextMenu!.Items.OfType<MenuItem>().ToList();
    }

    /// <summary>
    /// A registered menu opens on the control with the key, its items take their commands and
    /// states from the control's data context, and a name the host lacks leaves its item disabled.
    /// </summary>
    [AvaloniaFact]
    public void Registered_menu_binds_its_items_to_the_host_by_name()
    {
        // Run lists a name the host lacks before RunCommand, and the test expects its command to
        // reach RunCommand all the same.
        ContextMenuContainer.Register("Tests.Menu", b => b
            .Section(s => s
                .ItemWithAutoCommandHost("Run", ["MissingCommand", "RunCommand"], icon: "close_ext")
                .ItemWithAutoCommandHost("Nothing", ["NoSuchCommand"], icon: "close_ext"))
            .Section(s => s
                .CheckWithAutoCommandHost("Grid", isCheckedPath: "IsGridSelected", commands: ["RunCommand"])
                .ItemWithAutoCommandHostEnabledWhen("Open", "CanOpen", ["RunCommand"], disabledReason: "not now"))
            .Build());

        var host = new Host();
        var items = OpenMenu("Tests.Menu", host);

        Assert.Equal(["Run", "Nothing", "Grid", "Open"], items.Select(i => (string)i.Header!));
        items[0].Command!.Execute(null);
        Assert.Equal(1, host.Runs);
        Assert.NotNull(items[0].Icon);
        Assert.False(items[1].IsEnabled);
        Assert.True(items[2].IsChecked);
        Assert.False(items[3].IsEnabled);
    }

    /// <summary>A check item without a command switches the host's boolean when clicked.</summary>
    [AvaloniaFact]
    public void Check_item_with_colour_switches_the_host_property()
    {
        ContextMenuContainer.Register("Tests.Toggle", b => b
            .CheckWithAutoHostAndColorIndicator("Low moment", "ShowLow", "Plot.Aux.TxCurrentLow")
            .Build());

        var host = new Host();
        var item = OpenMenu("Tests.Toggle", host).Single();
        // The check item has no command, so the click event itself is raised; ShowLow starts
        // false.
        item.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));

        Assert.True(host.ShowLow);
    }

    /// <summary>A key with no registered menu opens nothing.</summary>
    [AvaloniaFact]
    public void Unregistered_key_cancels_the_menu()
    {
        var target = new Border();
        var window = new Window { Content = target };
        window.Show();
        ContextMenuContainer.SetKey(target, "Tests.NotRegistered");

        target.RaiseEvent(new ContextRequestedEventArgs());

        // A context menu is still present on the target, but it must not be open.
        Assert.False(target.ContextMenu!.IsOpen);
    }
}
