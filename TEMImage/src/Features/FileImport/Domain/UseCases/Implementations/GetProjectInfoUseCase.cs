using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Interfaces;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

/// <inheritdoc/>
public class GetProjectInfoUseCase : IGetProjectInfoUseCase
{
    private readonly ILogger<GetProjectInfoUseCase> _logger;
    private readonly IFileSearchService _fileSearchService;
    private readonly IReadControllerSettingsUseCase _readControllerSettingsUseCase;
    private readonly IProjectInfoRepository _projectInfoRepository;

    /// <summary>
    /// Creates a new instance of the <see cref="GetProjectInfoUseCase"/> class.
    /// </summary>
    /// <param name="fileSearchService">The search service to locate data files.</param>
    /// <param name="readControllerSettingsUseCase">The use case to read the settings file.</param>
    /// <param name="projectInfoRepository">The repository for project info.</param>
    /// <param name="logger">The logger.</param>
    public GetProjectInfoUseCase(IReadControllerSettingsUseCase readControllerSettingsUseCase,
                                IFileSearchService fileSearchService,
                                IProjectInfoRepository projectInfoRepository,
                                ILogger<GetProjectInfoUseCase> logger)
    {
        _readControllerSettingsUseCase = readControllerSettingsUseCase;
        _fileSearchService = fileSearchService;
        _logger = logger;
        _projectInfoRepository = projectInfoRepository;
    }

    /// <inheritdoc/>
    public async Task<(string name, InstrumentType instrumentType)> GetProjectInformation(string path)
    {
        // The controller settings file takes precedence; the STB file is only a fallback when it
        // is absent.
        var controllerSettings = await _readControllerSettingsUseCase.TryReadControllerSettings(path);

        if (controllerSettings != null)
        {
            return (controllerSettings.ProjectName, controllerSettings.Instrument);
        }
        else
        {
            // We didn't find the settings file, so deduce the project info from the first STB file
            var stb = _fileSearchService.FindStbFiles(path).FirstOrDefault();
            if (stb != null)
            {
                var file = STBReaderNET.STB.STBFile.Read(stb);
                if (!Enum.TryParse<InstrumentType>(file.Header.InstrumentInfo.InstrumentType, out var instrumentType))
                {
                    _logger.LogWarning("Unknown instrument type {InstrumentType} in {FilePath}",
                        file.Header.InstrumentInfo.InstrumentType, stb);
                }
                else
                {
                    // Project name is the folder name of the data folder.
                    return (Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
                            instrumentType);
                }
            }
        }
        // If this failed to we won't have anything to import, so both values
        // will be set to empty
        return (string.Empty, InstrumentType.Unknown);
    }

    /// <inheritdoc/>
    public async Task<(string name, InstrumentType instrumentType)> GetProjectInformation(long projectId)
    {
        return await _projectInfoRepository.GetProjectInfoAsync(projectId);
    }

}
