/*
 * Builds the right-click menus of the two data plot panels and registers them with
 * ContextMenuContainer from a static constructor, so each menu is registered once. Each menu is
 * described with a fluent builder made of submenus of check items, sections, separators and plain
 * items, and closed by Build(). Items hold no command objects. They hold nameof strings of
 * DataPlotDisplayViewModel members, which the container looks up on the panel's bound context.
 * Callers must call EnsureRegistered before asking the container for either key, because reading
 * the const keys does not run the static constructor.
 */
using TEMImage.Features.DataPlot.Presentation.ViewModels;
using TEMImage.Lang;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.Docking;

namespace TEMImage.Features.DataPlot.Presentation.Infrastructure;

// ─────────────────────────────────────────────────────────────────────────────
// Context-menu composition for the two DataPlot panels (X-axis mode, data
// selection, docking, view, Raw/Stations + Low/High moment, Y-axis limits,
// enable/disable/flip).
//
// Every leaf uses the Auto(...CommandHost) variants, which resolve the
// VM-backed command by PROPERTY NAME through the container's bound context.
// ─────────────────────────────────────────────────────────────────────────────
public static class DataPlotContextMenu
{
    /// <summary>
    /// Key for the upper panel's menu, and the panel that asks for this menu must pass exactly this
    /// string. Because it is a const, the compiler copies its value into the calling code, so using
    /// it never triggers the static constructor that registers the menus.
    /// </summary>
    public const string TopSourceKey = "TopPlot";
    /// <summary>
    /// Key for the lower panel's menu. The same rules as TopSourceKey apply: the string must match
    /// exactly, and reading it does not trigger registration.
    /// </summary>
    public const string BottomSourceKey = "BottomPlot";

    /// <summary>
    /// Both registrations build the items in the same order: the X-axis mode and data selection
    /// submenus, the docking section, reset view and log scale, the Raw/Stations and Low/High
    /// moment toggles, the Y-axis limit and error bar items, then disable, enable and flip sign.
    /// The one difference is where the separator before the Y-axis limits sits: between sections in
    /// the top menu, and inside the Y-axis section in the bottom menu. The mode items are CheckBox
    /// toggles, not radio items, so which mode shows as checked comes only from the view-model flag
    /// named next to each command. nameof checks these names against DataPlotDisplayViewModel at
    /// compile time only.
    /// </summary>
    static DataPlotContextMenu()
    {
        // Top panel.
        ContextMenuContainer.Register(TopSourceKey, static b => b
            .Submenu(Resources.ContextMenu_XAxisMode, static s => s
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisDistance,
                    nameof(DataPlotDisplayViewModel.IsXAxisDistanceModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetXAxisDistanceModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisTime,
                    nameof(DataPlotDisplayViewModel.IsXAxisTimeModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetXAxisTimeModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "axis_ext", null)
            .Submenu(Resources.ContextMenu_DataSelection, static s => s
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionRectangle,
                    nameof(DataPlotDisplayViewModel.IsRectangleSelectionModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetRectangleSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionInterval,
                    nameof(DataPlotDisplayViewModel.IsIntervalSelectionModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetIntervalSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "raw_station", null)
            .Separator()
            .Section(s => DockMenuSection.Compose(s))
            .Separator()
            // View
                .ItemWithAutoCommandHost(Resources.ContextMenu_ResetView,
                    [nameof(DataPlotDisplayViewModel.ResetViewCommand)],
                    (string?)null, (string?)null, "reset_axis_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_LogScaleOnOff,
                    [nameof(DataPlotDisplayViewModel.ToggleLogScaleCommand)],
                    (string?)null, (string?)null, "arrow_upright_log_ext", false)
            // Raw/Stations + Low/High moment toggles
                .Section(
                    static s => s.ItemWithAutoCommandHost(Resources.ContextMenu_ToggleRawStation,
                        [nameof(DataPlotDisplayViewModel.ToggleSourceCommand)],
                        (string?)null, (string?)null, "raw_station", false)
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleLowHighMoment,
                    [nameof(DataPlotDisplayViewModel.ToggleMomentCommand)],
                        (string?)null, (string?)null, "moment_highlow_ext", false))
            .Separator()
            .Section(
                static s =>
                    s.ItemWithAutoCommandHost(Resources.ContextMenu_CustomYAxisLimits,
                        [nameof(DataPlotDisplayViewModel.CustomYAxisLimitsCommand)],
                        (string?)null, (string?)null, "axis_ext", false)
                    // ResetYAxisBounds is meaningful only when a custom Y axis
                    // limit is active → enable-gated on HasCustomYAxisBounds.
                    .ItemWithAutoCommandHostEnabledWhen(Resources.ContextMenu_ResetYAxisToCalculated,
                        nameof(DataPlotDisplayViewModel.HasCustomYAxisBounds),
                        [nameof(DataPlotDisplayViewModel.ResetYAxisToCalculatedBoundsCommand)],
                        null, null, "reset_axis_ext", null)
                    .Separator()
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleErrorBarsDataPoints,
                        [nameof(DataPlotDisplayViewModel.TogglePointsErrorBarsCommand)],
                        (string?)null, (string?)null, "error_bars", false))
            .Separator()
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_DisableSelected,
                    [nameof(DataPlotDisplayViewModel.DisableSelectedCommand)],
                    (string?)null, (string?)null, "close_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_EnableSelected,
                    [nameof(DataPlotDisplayViewModel.EnableSelectedCommand)],
                        (string?)null, (string?)null, "plus_sign_light_ext", false)
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_FlipSign,
                    [nameof(DataPlotDisplayViewModel.FlipSignCommand)],
                    (string?)null, (string?)null, "flip_sign", false))
            .Build());

        // Bottom panel.
        ContextMenuContainer.Register(BottomSourceKey, static b => b
            .Submenu(Resources.ContextMenu_XAxisMode, static s => s
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisDistance,
                    nameof(DataPlotDisplayViewModel.IsXAxisDistanceModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetXAxisDistanceModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisTime,
                    nameof(DataPlotDisplayViewModel.IsXAxisTimeModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetXAxisTimeModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "axis_ext", null)
            .Submenu(Resources.ContextMenu_DataSelection, static s => s
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionRectangle,
                    nameof(DataPlotDisplayViewModel.IsRectangleSelectionModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetRectangleSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionInterval,
                    nameof(DataPlotDisplayViewModel.IsIntervalSelectionModeSelected),
                    [nameof(DataPlotDisplayViewModel.SetIntervalSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "raw_station", null)
            .Separator()
            .Section(s => DockMenuSection.Compose(s))
            .Separator()
            // View
                .ItemWithAutoCommandHost(Resources.ContextMenu_ResetView,
                    [nameof(DataPlotDisplayViewModel.ResetViewCommand)],
                    (string?)null, (string?)null, "reset_axis_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_LogScaleOnOff,
                    [nameof(DataPlotDisplayViewModel.ToggleLogScaleCommand)],
                    (string?)null, (string?)null, "arrow_upright_log_ext", false)
            // Raw/Stations + Low/High moment toggles
                .Section(
                    static s => s.ItemWithAutoCommandHost(Resources.ContextMenu_ToggleRawStation,
                        [nameof(DataPlotDisplayViewModel.ToggleSourceCommand)],
                        (string?)null, (string?)null, "raw_station", false)
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleLowHighMoment,
                    [nameof(DataPlotDisplayViewModel.ToggleMomentCommand)],
                        (string?)null, (string?)null, "moment_highlow_ext", false))
            .Section(
                static s =>
                    s.Separator()
                    .ItemWithAutoCommandHost(Resources.ContextMenu_CustomYAxisLimits,
                        [nameof(DataPlotDisplayViewModel.CustomYAxisLimitsCommand)],
                        (string?)null, (string?)null, "axis_ext", false)
                    // ResetYAxisBounds is meaningful only when a custom Y axis
                    // limit is active → enable-gated on HasCustomYAxisBounds.
                    .ItemWithAutoCommandHostEnabledWhen(Resources.ContextMenu_ResetYAxisToCalculated,
                        nameof(DataPlotDisplayViewModel.HasCustomYAxisBounds),
                        [nameof(DataPlotDisplayViewModel.ResetYAxisToCalculatedBoundsCommand)],
                        null, null, "reset_axis_ext", null)
                    .Separator()
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleErrorBarsDataPoints,
                        [nameof(DataPlotDisplayViewModel.TogglePointsErrorBarsCommand)],
                        (string?)null, (string?)null, "error_bars", false))
            .Separator()
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_DisableSelected,
                    [nameof(DataPlotDisplayViewModel.DisableSelectedCommand)],
                    (string?)null, (string?)null, "close_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_EnableSelected,
                    [nameof(DataPlotDisplayViewModel.EnableSelectedCommand)],
                        (string?)null, (string?)null, "plus_sign_light_ext", false)
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_FlipSign,
                    [nameof(DataPlotDisplayViewModel.FlipSignCommand)],
                    (string?)null, (string?)null, "flip_sign", false))
            .Build());
    }

    // Touching the type runs the static constructor, which registers both menus.
    public static void EnsureRegistered()
    {
    }
}
