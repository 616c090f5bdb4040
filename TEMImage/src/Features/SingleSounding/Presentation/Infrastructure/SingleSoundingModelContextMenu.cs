using Avalonia.Controls;
using TEMImage.Lang;
using TEMImage.Shared.UI.ContextMenu;
using TEMImage.Shared.UI.Settings;

namespace TEMImage.Features.SingleSounding.Presentation.Infrastructure;

public static class SingleSoundingModelContextMenu
{
    /// <summary>
    /// Registry key under which this menu is stored in ContextMenuContainer; lookups must use the
    /// same string.
    /// </summary>
    public const string Key = "SingleSoundingModel";

    static SingleSoundingModelContextMenu()
    {
        // Items bind commands by name on the host, so the command and property strings must match
        // members of the bound view model.
        ContextMenuContainer.Register(Key, b => b
            .ItemWithAutoCommandHost(XAxisLimitsHeader, ["CustomXAxisLimitsCommand"], icon: "axis_ext")
            .ItemWithAutoCommandHost(Resources.ContextMenu_SetDepthAxisLimits, "CustomYAxisLimitsCommand", icon: "axis_ext")
            .Separator()
            .ItemWithAutoCommandHostEnabledWhen(Resources.ContextMenu_ResetAxesToCalculated, "HasCustomModelBounds",
                "ResetModelAxesToCalculatedCommand", icon: "reset_axis_ext")
            .Build());
    }

    /// <summary>
    /// Forces the <see cref="ContextMenuContainer"/> registration to run. Call once
    /// at app/view startup to make the keyed lookup non-empty.
    /// </summary>
    public static void EnsureRegistered()
    {
        // No-op intentionally — the static constructor side-effect above performs the registration.
    }

    /// <summary>
    /// Header is re-evaluated from the current model unit, so the label follows a
    /// Conductivity/Resistivity switch without re-registering.
    /// </summary>
    private static string XAxisLimitsHeader() =>
        ModelUnitSettingsExtensions.CurrentModelUnitFromServiceLocator() == Shared.Types.ModelUnit.Conductivity
            ? Resources.ContextMenu_SetConductivityAxisLimits
            : Resources.ContextMenu_SetResistivityAxisLimits;
}
