/*
 * Carries a single project ID, settable only at initialisation.
 */
namespace TEMImage.Features.DigitalElevationModel.Domain.Entities;

public class DemDialogInfo
{
	public long ProjectId { get; init; }
}
