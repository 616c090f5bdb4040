namespace MITEVEX.Core.Views.Services.Platform;

/// <summary>
/// The start-up step that would look at what the renderer can do. The program's App keeps a field
/// of this type, but nothing in the program creates one or calls it, so it has no members.
/// </summary>
public sealed class RenderingCapabilityStartup;
