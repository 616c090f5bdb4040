namespace BriveZa.DevTools.Selection;

/// <summary>
/// What a click selects in a dev tool's table: single cells, whole columns or whole rows.
/// </summary>
public enum DevToolsGridSelectionMode
{
    Cell,
    Column,
    Row
}
