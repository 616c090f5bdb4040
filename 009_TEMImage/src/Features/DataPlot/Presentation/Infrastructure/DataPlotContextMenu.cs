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
    public const string TopSourceKey = "TopPlot";
    public const string BottomSourceKey = "BottomPlot";

    static DataPlotContextMenu()
    {
        // Top panel.
        ContextMenuContainer.Register(TopSourceKey, static b => b
            .Submenu(Resources.ContextMenu_XAxisMode, static s => s
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisDistance,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsXAxisDistanceModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetXAxisDistanceModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisTime,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsXAxisTimeModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetXAxisTimeModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "axis_ext", null)
            .Submenu(Resources.ContextMenu_DataSelection, static s => s
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionRectangle,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsRectangleSelectionModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetRectangleSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionInterval,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsIntervalSelectionModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetIntervalSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "raw_station", null)
            .Separator()
            .Section(s => DockMenuSection.Compose(s))
            .Separator()
            // View
                .ItemWithAutoCommandHost(Resources.ContextMenu_ResetView,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.ResetViewCommand)],
                    (string?)null, (string?)null, "reset_axis_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_LogScaleOnOff,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.ToggleLogScaleCommand)],
                    (string?)null, (string?)null, "arrow_upright_log_ext", false)
            // Raw/Stations + Low/High moment toggles
                .Section(
                    static s => s.ItemWithAutoCommandHost(Resources.ContextMenu_ToggleRawStation,
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.ToggleSourceCommand)],
                        (string?)null, (string?)null, "raw_station", false)
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleLowHighMoment,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.ToggleMomentCommand)],
                        (string?)null, (string?)null, "moment_highlow_ext", false))
            .Separator()
            .Section(
                static s =>
                    s.ItemWithAutoCommandHost(Resources.ContextMenu_CustomYAxisLimits,
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.CustomYAxisLimitsCommand)],
                        (string?)null, (string?)null, "axis_ext", false)
                    // ResetYAxisBounds is meaningful only when a custom Y axis
                    // limit is active → enable-gated on HasCustomYAxisBounds.
                    .ItemWithAutoCommandHostEnabledWhen(Resources.ContextMenu_ResetYAxisToCalculated,
                        nameof(TEMImage.ViewModels.DataPlotViewModel.HasCustomYAxisBounds),
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.ResetYAxisToCalculatedBoundsCommand)],
                        null, null, "reset_axis_ext", null)
                    .Separator()
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleErrorBarsDataPoints,
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.TogglePointsErrorBarsCommand)],
                        (string?)null, (string?)null, "error_bars", false))
            .Separator()
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_DisableSelected,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.DisableSelectedCommand)],
                    (string?)null, (string?)null, "close_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_EnableSelected,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.EnableSelectedCommand)],
                        (string?)null, (string?)null, "plus_sign_light_ext", false)
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_FlipSign,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.FlipSignCommand)],
                    (string?)null, (string?)null, "flip_sign", false))
            .Build());

        // Bottom panel.
        ContextMenuContainer.Register(BottomSourceKey, static b => b
            .Submenu(Resources.ContextMenu_XAxisMode, static s => s
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisDistance,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsXAxisDistanceModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetXAxisDistanceModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.LineSelector_XAxisTime,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsXAxisTimeModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetXAxisTimeModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "axis_ext", null)
            .Submenu(Resources.ContextMenu_DataSelection, static s => s
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionRectangle,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsRectangleSelectionModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetRectangleSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true)
                .CheckWithAutoCommandHost(
                    Resources.ContextMenu_DataSelectionInterval,
                    nameof(TEMImage.ViewModels.DataPlotViewModel.IsIntervalSelectionModeSelected),
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.SetIntervalSelectionModeCommand)],
                    null, null, null, Avalonia.Controls.MenuItemToggleType.CheckBox, true),
                null, "raw_station", null)
            .Separator()
            .Section(s => DockMenuSection.Compose(s))
            .Separator()
            // View
                .ItemWithAutoCommandHost(Resources.ContextMenu_ResetView,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.ResetViewCommand)],
                    (string?)null, (string?)null, "reset_axis_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_LogScaleOnOff,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.ToggleLogScaleCommand)],
                    (string?)null, (string?)null, "arrow_upright_log_ext", false)
            // Raw/Stations + Low/High moment toggles
                .Section(
                    static s => s.ItemWithAutoCommandHost(Resources.ContextMenu_ToggleRawStation,
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.ToggleSourceCommand)],
                        (string?)null, (string?)null, "raw_station", false)
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleLowHighMoment,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.ToggleMomentCommand)],
                        (string?)null, (string?)null, "moment_highlow_ext", false))
            .Section(
                static s =>
                    s.Separator()
                    .ItemWithAutoCommandHost(Resources.ContextMenu_CustomYAxisLimits,
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.CustomYAxisLimitsCommand)],
                        (string?)null, (string?)null, "axis_ext", false)
                    // ResetYAxisBounds is meaningful only when a custom Y axis
                    // limit is active → enable-gated on HasCustomYAxisBounds.
                    .ItemWithAutoCommandHostEnabledWhen(Resources.ContextMenu_ResetYAxisToCalculated,
                        nameof(TEMImage.ViewModels.DataPlotViewModel.HasCustomYAxisBounds),
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.ResetYAxisToCalculatedBoundsCommand)],
                        null, null, "reset_axis_ext", null)
                    .Separator()
                    .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleErrorBarsDataPoints,
                        [nameof(TEMImage.ViewModels.DataPlotViewModel.TogglePointsErrorBarsCommand)],
                        (string?)null, (string?)null, "error_bars", false))
            .Separator()
            .Section(s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_DisableSelected,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.DisableSelectedCommand)],
                    (string?)null, (string?)null, "close_ext", false)
                .ItemWithAutoCommandHost(Resources.ContextMenu_EnableSelected,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.EnableSelectedCommand)],
                        (string?)null, (string?)null, "plus_sign_light_ext", false)
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_FlipSign,
                    [nameof(TEMImage.ViewModels.DataPlotViewModel.FlipSignCommand)],
                    (string?)null, (string?)null, "flip_sign", false))
            .Build());
    }

    // Touching the type runs the static constructor, which registers both menus.
    public static void EnsureRegistered()
    {
    }
}
