/*
 * Pairs a project id with its required project name.
 */
namespace TEMImage.Features.LupusInversion.Domain.Entities;

public class InversionDialogInfo
{
    public long ProjectId;
    public required string ProjectName;
}
