namespace VirtualGrid.Common;

/// <summary>
/// None is 0, so default(GridSelectionMode) turns selection off.
/// </summary>
public enum GridSelectionMode
{
    None = 0,
    Single = 1,
    Multiple = 2,

    // The coin picker's name for single selection.
    SingleToggle = Single
}
