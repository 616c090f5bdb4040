/*
 * Registers the context menu for a single sounding decay plot under a fixed key, listing items
 * with icons and the command names they invoke, grouped by separators.
 */
using Avalonia.Controls;
using TEMImage.Lang;

namespace TEMImage.Shared.UI.Plot;

public static class SoundingDecayPlotContextMenu
{
  public const string Key = "SingleSoundingDecayPlot";

  static SoundingDecayPlotContextMenu()
  {
    // The reset-to-calculated item is enabled only when HasCustomBounds holds, and the add-std
    // entry gets its items from AddStdSubmenu.Compose.
    ContextMenu.ContextMenuContainer.Register(Key, b =>
      b.ItemWithAutoCommandHost(
          Resources.ContextMenu_ToggleRawStation,
          ["ToggleSourceCommand"], icon: "chart_line_only_ext")
        .Separator()
        .ItemWithAutoCommandHost(
          Resources.ContextMenu_ResetView, ["ResetViewCommand"],
          icon: "reset_axis_ext")
        .Separator()
        .ItemWithAutoCommandHost(
          Resources.ContextMenu_SetGateTimeAxisLimits, ["CustomXAxisLimitsCommand"],
          icon: "axis_ext")
        .ItemWithAutoCommandHost(
          Resources.ContextMenu_SetDbdtAxisLimits, ["CustomYAxisLimitsCommand"],
          icon: "axis_ext")
        .ItemWithAutoCommandHost(
          Resources.ContextMenu_ToggleErrorBarsDataPoints, ["TogglePointsErrorBarsCommand"],
          icon: "high_low_ext")
        .ItemWithAutoCommandHostEnabledWhen(
          Resources.ContextMenu_ResetAxesToCalculated, "HasCustomBounds", ["ResetToCalculatedBoundsCommand"],
          icon: "reset_axis_ext")
        .Separator()
        .ItemWithAutoCommandHost(
          Resources.ContextMenu_DisableSelected, ["DisableSelectedCommand"],
          icon: "disable_datapoints_ext")
        .ItemWithAutoCommandHost(
          Resources.ContextMenu_EnableSelected, ["EnableSelectedCommand"],
          icon: "enable_datapoints_ext")
        .Submenu(Resources.ContextMenu_AddStd, AddStdSubmenu.Compose,
          icon: "high_low_ext")
        .Build());
  }

  /// <summary>
  /// The empty body is enough: calling any static member runs the static constructor first, so this
  /// call makes sure registration has happened, once per type load.
  /// </summary>
  public static void EnsureRegistered()
  {
  }
}
