namespace TEMImage.Shared.Types;

/// <summary>
/// Thrown when an existing project holds no data to build sections from.
/// </summary>
public class ProjectHasNoDataException(string projectName)
    : Exception($"Project '{projectName}' has no data.");
