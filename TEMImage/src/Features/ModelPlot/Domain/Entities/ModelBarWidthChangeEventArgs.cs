/*
 * Event data that carries a new bar width for one project, plus an optional sender object, which
 * stays null unless one is passed.
 */
using System;

namespace TEMImage.Features.ModelPlot.Domain.Entities;

public class ModelBarWidthChangeEventArgs : EventArgs
{
    public ModelBarWidthChangeEventArgs(long projectId, double barWidth, object source = null)
    {
        ProjectId = projectId;
        BarWidth = barWidth;
        Source = source;
    }

    public long ProjectId { get; }
    public double BarWidth { get; }
    public object Source { get; }
}
