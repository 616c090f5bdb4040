/*
 * Holds a project name, which starts empty, and an instrument type.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Entities;

public class ControllerSettings
{
    public string ProjectName { get; set; } = string.Empty;

    public InstrumentType Instrument { get; set; }
}
