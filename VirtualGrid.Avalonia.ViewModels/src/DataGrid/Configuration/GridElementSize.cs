namespace VirtualGrid.Avalonia.ViewModels.DataGrid.Configuration;

/// <summary>
/// Ordered from smallest to largest; Small is the zero default.
/// </summary>
public enum GridElementSize
{
    Small = 0,
    Medium = 1,
    Large = 2,

    // Names other parts of the program give these sizes.
    Tiny = Small,
    Compact = Small,
    Normal = Medium,
}
