namespace TEMImage.Shared.Events.Events.Projects;

/// <summary>What a map customization applies to.</summary>
public enum CustomizationTargetType
{
    Project = 0,
    Line = 1,
}
