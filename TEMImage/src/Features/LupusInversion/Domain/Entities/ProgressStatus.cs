/*
 * Progress phases from Waiting to Finishing, with implicit values 0 to 4.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

public enum ProgressStatus
{
    Waiting,
    ReadingProgress,
    Starting,
    Running,
    Finishing
}
