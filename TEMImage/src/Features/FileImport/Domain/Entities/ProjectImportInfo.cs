/*
 * Bundles a project name, an instrument type and a file path list, all fixed after construction.
 */
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.Entities;

public class ProjectImportInfo(string projectName, InstrumentType instrument, List<string> filePaths)
{
    /// <summary>
    /// The caller's list is stored as given, so later changes to it show through here.
    /// </summary>
    public List<string> FilePaths { get; } = filePaths;
    public string ProjectName { get; } = projectName;
    public InstrumentType Instrument { get; } = instrument;
}
