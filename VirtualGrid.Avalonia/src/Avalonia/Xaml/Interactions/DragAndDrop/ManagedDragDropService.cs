using Avalonia.Controls;

namespace Avalonia.Xaml.Interactions.DragAndDrop;

/// <summary>
/// The one drag in progress inside this process, done without the platform's drag and drop: the
/// drag behavior starts it and moves it, drop behaviors and feedback behaviors read it.
/// </summary>
public sealed class ManagedDragDropService
{
    public static ManagedDragDropService Instance { get; } = new();

    private ManagedDragDropService()
    {
    }

    public bool IsDragging { get; private set; }

    public string? DataFormat { get; private set; }

    public object? Payload { get; private set; }

    /// <summary>
    /// The pointer in screen coordinates.
    /// </summary>
    public PixelPoint ScreenPosition { get; private set; }

    /// <summary>
    /// The pointer relative to <see cref="OriginTopLevel"/>.
    /// </summary>
    public Point CurrentClientPosition { get; private set; }

    public TopLevel? OriginTopLevel { get; private set; }

    public event Action? DragMoved;

    public event Action? DragEnded;

    public void Begin(TopLevel originTopLevel, string dataFormat, object? payload, Point clientPosition)
    {
        OriginTopLevel = originTopLevel;
        DataFormat = dataFormat;
        Payload = payload;
        IsDragging = true;
        Move(clientPosition);
    }

    public void Move(Point clientPosition)
    {
        if (!IsDragging || OriginTopLevel is null)
            return;

        CurrentClientPosition = clientPosition;
        ScreenPosition = OriginTopLevel.PointToScreen(clientPosition);
        DragMoved?.Invoke();
    }

    public void End()
    {
        if (!IsDragging)
            return;

        IsDragging = false;
        DragEnded?.Invoke();
        DataFormat = null;
        Payload = null;
        OriginTopLevel = null;
    }
}
