namespace TEMImage.Shared.UI.Docking;

/// <summary>The main window edges a docked panel touches.</summary>
[System.Flags]
public enum MainWindowDockEdge
{
    None = 0,
    Left = 1,
    Top = 2,
    Right = 4,
    Bottom = 8,
}
