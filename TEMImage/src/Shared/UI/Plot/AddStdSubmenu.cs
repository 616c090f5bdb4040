/*
 * Builds a context submenu with one item per entry in Entries, each invoking the host's
 * AddStdCommand with that entry's fraction as its parameter, followed by a separator and a reset
 * item bound to ResetStdCommand.
 */
using TEMImage.Lang;
using TEMImage.Shared.UI.ContextMenu;

namespace TEMImage.Shared.UI.Plot;

public static class AddStdSubmenu
{
    /// <summary>Fraction labels (5/8/10/15/20/25/30/40/50%) paired with their <c>AddStdCommand</c> parameter values.</summary>
    private static readonly (string Label, double Fraction)[] Entries =
    [
        ("5%", 0.05), ("8%", 0.08), ("10%", 0.10), ("15%", 0.15), ("20%", 0.20),
        ("25%", 0.25), ("30%", 0.30), ("40%", 0.40), ("50%", 0.50)
    ];

    public static void Compose(ContextMenuContainer.Builder builder)
    {
        // Items are added in array order, so the menu runs from 5% to 50%.
        foreach (var (label, fraction) in Entries)
            builder.ItemWithAutoCommandHostParameter(label, [nameof(IPlotInteractionHost.AddStdCommand)], fraction);
        builder
            .Separator()
            .ItemWithAutoCommandHost(Resources.ContextMenu_ResetStd, [nameof(IPlotInteractionHost.ResetStdCommand)], icon: "reset_axis_ext");
    }
}
