/*
 * Carries a project's new bar width to event handlers, along with an optional source object that
 * defaults to null.
 */
using System;

namespace TEMImage.Shared.Contracts.BarWidth;

public sealed class BarWidthChangedEventArgs : EventArgs
{
  public BarWidthChangedEventArgs(long projectId, double barWidth, object source = null)
  {
    ProjectId = projectId;
    this.BarWidth = barWidth;
    Source = source;
  }

  public long ProjectId { get; }

  public double BarWidth { get; }

  public object Source { get; }
}
