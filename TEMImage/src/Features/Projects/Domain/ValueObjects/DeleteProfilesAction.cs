/*
 * Chooses whether a profile deletion targets the selected profiles or all of them.
 */
namespace TEMImage.Features.Projects.Domain.ValueObjects;

public enum DeleteProfilesAction { Selected, All }
