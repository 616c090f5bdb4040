/*
 * Registers the aux plot's context menu with the shared context menu container under the key
 * "AuxPlot", doing so once from the static constructor. The menu has an X-axis mode submenu with
 * distance and time checks bound to view model commands, then a section of per-metric visibility
 * checks with colour indicators, then a reset-view item. Callers run EnsureRegistered so the
 * registration exists before the menu is needed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using TEMImage.Features.AuxPlot.Presentation.ViewModels;
using AuxPlotViewModel = TEMImage.Features.AuxPlot.Presentation.ViewModels.AuxiliaryPlotViewModel;
using TEMImage.Lang;

namespace TEMImage.Features.AuxPlot.Presentation.Infrastructure;

/// <summary>Aux plot context menu registration.</summary>
public static class AuxPlotContextMenu
{
    /// <summary>Identifier for this menu.</summary>
    public const string Key = "AuxPlot";

    /// <summary>
    /// Reading the const Key alone does not run this constructor, because const values are inlined
    /// at compile time; EnsureRegistered exists to force it.
    /// </summary>
    static AuxPlotContextMenu()
    {
        // Show properties and commands are bound through nameof, so renames are checked at compile
        // time, but the mode and availability property names are plain strings and must match the
        // view model by hand. Only the RxTx distance and water depth entries pass that extra
        // availability property name.
        Shared.UI.ContextMenu.ContextMenuContainer.Register(Key, b => b
            .Submenu(Resources.ContextMenu_XAxisMode, s => s
                .CheckWithAutoCommandHost(Resources.LineSelector_XAxisDistance,
                    "IsXAxisDistanceModeSelected",
                    [nameof(AuxPlotViewModel.SetXAxisDistanceModeCommand)])
                .CheckWithAutoCommandHost(Resources.LineSelector_XAxisTime,
                    "IsXAxisTimeModeSelected",
                    [nameof(AuxPlotViewModel.SetXAxisTimeModeCommand)]), null, "axis_ext")
            .Separator()
            .Section(s => s.Submenu(Resources.ContextMenu_TxCurrent, mm => mm
                    .CheckWithAutoHostAndColorIndicator(Resources.ContextMenu_LowMomentLM,
                        nameof(AuxPlotViewModel.ShowTxCurrentLowMoment), "Plot.Aux.TxCurrentLow")
                    .CheckWithAutoHostAndColorIndicator(Resources.ContextMenu_HighMomentHM,
                        nameof(AuxPlotViewModel.ShowTxCurrentHighMoment), "Plot.Aux.TxCurrentHigh")
                )
                .CheckWithAutoHostAndColorIndicator(Resources.ContextMenu_RxTxDistance,
                    nameof(AuxPlotViewModel.ShowRxTxDistance), "Plot.Aux.RxTxDistance", "IsRxTxDistanceAvailable")
                .CheckWithAutoHostAndColorIndicator(Resources.ContextMenu_WaterDepth,
                    nameof(AuxPlotViewModel.ShowWaterDepth), "Plot.Aux.WaterDepth", "IsWaterDepthAvailable")
                .CheckWithAutoHostAndColorIndicator(Resources.ContextMenu_SensorTemp,
                    nameof(AuxPlotViewModel.ShowSensorTemp), "Plot.Aux.SensorTemp")
                .CheckWithAutoHostAndColorIndicator(Resources.ContextMenu_GpsSpeed,
                    nameof(AuxPlotViewModel.ShowGpsSpeed), "Plot.Aux.GpsSpeed")
                .CheckWithAutoHostAndColorIndicator(Resources.ContextMenu_GpsElevation,
                    nameof(AuxPlotViewModel.ShowGpsElevation), "Plot.Aux.GpsElevation")
            )
            .Separator()
            .ItemWithAutoCommandHost(Resources.ContextMenu_ResetView,
                [nameof(AuxPlotViewModel.ResetViewCommand)], icon: "reset_axis_ext")
            .Build());
    }

    /// <summary>Force type initializer execution.</summary>
    public static void EnsureRegistered() { }
}
