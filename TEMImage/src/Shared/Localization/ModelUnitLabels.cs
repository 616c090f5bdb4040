using TEMImage.Lang;
using TEMImage.Shared.Types;

namespace TEMImage.Shared.Localization;

/// <summary>
/// Picks the unit a result is expressed in, and the symbol drawn next to its value.
/// </summary>
public static class ModelUnitLabels
{
    /// <summary>The bare symbol, for asides that have no room for a full label, such as the title of a menu.</summary>
    public static string Symbol(ModelUnit unit) => unit == ModelUnit.Conductivity ? "mS/m" : "Ωm";

    /// <summary>"Resistivity (Ωm)" / "Conductivity (mS/m)" - the unit and the quantity there in one place.</summary>
    public static string WithSymbol(string label, ModelUnit unit) =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Resources.Common_LabelWithUnitFormat, label, Symbol(unit));

    /// <summary>The colour scale's side title, naming the quantity rather than repeating the unit.</summary>
    public static string AxisTitle(ModelUnit unit) =>
        unit == ModelUnit.Conductivity ? Resources.ColorScale_ConductivityLabel : Resources.ColorScale_ResistivityLabel;

    /// <summary>
    /// The context-menu entry that spins a contour off into a map.
    /// </summary>
    public static string CreateMapsMenuHeader(ModelUnit unit) =>
        unit == ModelUnit.Conductivity ? Resources.ContextMenu_CreateConductivityMaps : Resources.ContextMenu_CreateResDepthSlice;
}
