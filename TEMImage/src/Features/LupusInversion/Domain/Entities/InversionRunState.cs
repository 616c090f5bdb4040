/*
 * Run states with implicit values, None through Finished numbered 0 to 5.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

public enum InversionRunState
{
    None,
    Queued,
    Failed,
    Cancelled,
    Running,
    Finished
}
