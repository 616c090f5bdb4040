namespace TEMImage.Shared.UI.GroupBox;

/// <summary>How a group box behaves: always open, collapsible by its header, or switched on and off.</summary>
public enum GroupBoxMode
{
    Normal = 0,
    Collapsible = 1,
    Toggleable = 2,
}
