namespace VirtualGrid.Common;

/// <summary>
/// None is 0, so default(GridSelectionMode) turns selection off.
/// </summary>
public enum GridSelectionMode
{
    None = 0,
    Single = 1,
    Multiple = 2,

    // The name another part of the program gives multiple selection.
    MultiSelect = Multiple,
    // The coin picker's name for single selection.
    SingleToggle = Single,
    // The custom balance editor's name for a grid that selects nothing.
    Ignore = None
}
