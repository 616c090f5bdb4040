/*
 * Carries a project id, a bar width and an optional source object as immutable event data, all set
 * once in the constructor.
 */
namespace TEMImage.Features.ProfilePlot.Domain.Entities;

public class ProfileBarWidthChangeEventArgs : EventArgs
{
    public ProfileBarWidthChangeEventArgs(long projectId, double barWidth, object? source = null)
    {
        ProjectId = projectId;
        BarWidth = barWidth;
        Source = source;
    }

    public long ProjectId { get; }

    public double BarWidth { get; }

    public object? Source { get; }
}
