/*
 * Builds the sounding plot's context menu once, in a static constructor, and stores it in the
 * shared ContextMenuContainer under SourceKey. Items name view-model commands and properties as
 * strings, and the container resolves them against the command host it is given. The layout is a
 * close item, a reset-view item, and then a nested section. That section holds axis, display and
 * enable or disable commands and ends with an Add STD submenu built by AddStdSubmenu.Compose.
 */
using TEMImage.Lang;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.Docking;
using TEMImage.Shared.UI.Plot;
using ContextMenuContainer = TEMImage.Shared.UI.ContextMenu.ContextMenuContainer;

namespace TEMImage.Features.SoundingPlot.Presentation.Infrastructure;

/// <summary>
/// Registers the sounding/decay plot context menu under its source key.
/// </summary>
public static class SoundingPlotContextMenu
{
    /// <summary>
    /// Reading this constant does not run the static constructor, because a const is copied into
    /// the calling code, so referencing SourceKey alone does not register the menu.
    /// </summary>
    public const string SourceKey = "SoundingPlot";

    /// <summary>
    /// Registration runs during type initialization, so it happens once per app domain no matter
    /// how many plots are opened.
    /// </summary>
    static SoundingPlotContextMenu()
    {
        // Command and property names are given with nameof on SoundingPlotViewModel, so renaming a
        // member there fails the build instead of silently breaking the menu binding. The close
        // item's HideCommand belongs to the sounding plot dock that hosts the plot.
        ContextMenuContainer.Register(SourceKey, static b => b
            .Section(DockMenuSection.Compose)
            .Item(Resources.Button_Close, "HideCommand", null, null, null, "delete_cross_ext", false)
            .Separator()
            .ItemWithAutoCommandHost(Resources.ContextMenu_ResetView, [nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.ResetViewCommand)], null, null, "reset_axis_ext")
            .Separator()
            .Section(static s => s
                .ItemWithAutoCommandHost(Resources.ContextMenu_SetGateTimeAxisLimits, [nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.CustomXAxisLimitsCommand)], null, null, "axis_ext")
                .ItemWithAutoCommandHost(Resources.ContextMenu_SetDbdtAxisLimits, [nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.CustomYAxisLimitsCommand)], null, null, "axis_ext")
                .ItemWithAutoCommandHost(Resources.ContextMenu_ToggleErrorBarsDataPoints, [nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.TogglePointsErrorBarsCommand)], null, null, "high_low_ext")
                .IconCheckWithAutoHost(Resources.ContextMenu_ShowDbdtInVoltsPerM4, nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.ShowDenormalizedDbDt), "check_small_ext", null, nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.CanShowDenormalizedDbDt))
                .IconCheckWithAutoHost(Resources.ContextMenu_ShowInputData, nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.ShowInputDataOverlay), "check_small_ext", null, nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.IsDataFitOnStationData))
                .ItemWithAutoCommandHostEnabledWhen(Resources.ContextMenu_ResetAxesToCalculated, nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.HasCustomBounds), [nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.ResetToCalculatedBoundsCommand)], null, null, "reset_axis_ext", null)
                .Separator()
                .ItemWithAutoCommandHost(Resources.ContextMenu_DisableSelected, [nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.DisableSelectedCommand)], null, null, "disable_datapoints_ext")
                .ItemWithAutoCommandHost(Resources.ContextMenu_EnableSelected, [nameof(Features.SoundingPlot.Presentation.ViewModels.SoundingPlotViewModel.EnableSelectedCommand)], null, null, "enable_datapoints_ext")
                .Submenu(Resources.ContextMenu_AddStd, AddStdSubmenu.Compose, null, "high_low_ext", null))
            .Build());
    }

    /// <summary>
    /// The empty body is enough: calling a static method first runs the static constructor, at most
    /// once. Callers use this to make sure the menu is registered before it is looked up by
    /// SourceKey.
    /// </summary>
    public static void EnsureRegistered() { }
}
