/*
 * Two choices for the model plot Y axis: Elevation or Depth.
 */
namespace TEMImage.Features.ModelPlot.Presentation.ViewModels;

public enum YAxisMode
{
    Elevation,
    Depth
}
