using CommunityToolkit.Mvvm.ComponentModel;
using TEMImage.Shared.UI.ContextMenu;

namespace TEMImage.Shared.UI.Docking;

/// <summary>
/// Dock menu section: Float + Home controls.
/// </summary>
public static class DockMenuSection
{
    public const string Key = "Docks";

    /// <summary>
    /// The static constructor runs once, so the "Docks" section is registered only once per
    /// process, on first use of this class.
    /// </summary>
    static DockMenuSection()
    {
        ContextMenuContainer.Register(Key, b =>
            b.Section(s => { Compose(s); }).Build());
    }

    /// <summary>
    /// Separate from the registration so other menus can embed the same Float/Home controls inside
    /// their own section.
    /// </summary>
    public static void Compose(ContextMenuContainer.Builder b)
        => b.DockFloatToggle(
            floatCmdName: "FloatCommand",
            homeCmdName:  "DockHomeCommand",
            floatedIcon:  "window_new_regular",
            dockedIcon:   "dock_regular");

    /// <summary>No-op; referencing the class triggers the static ctor.</summary>
    public static void EnsureRegistered() { }
}
