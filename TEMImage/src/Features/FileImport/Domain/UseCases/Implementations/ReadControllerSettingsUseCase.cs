/*
 * Reads the project name and instrument type from a controller settings JSON file, returning null
 * instead of throwing whenever the file, its ProjectResources section or either value is missing
 * or cannot be read.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TEMImage.Features.FileImport.Domain.Entities;
using TEMImage.Features.FileImport.Domain.UseCases.Interfaces;
using TEMImage.Shared.Types;

namespace TEMImage.Features.FileImport.Domain.UseCases.Implementations;

public class ReadControllerSettingsUseCase : IReadControllerSettingsUseCase
{
    private readonly ILogger<ReadControllerSettingsUseCase> _logger;

    public ReadControllerSettingsUseCase(ILogger<ReadControllerSettingsUseCase> logger)
    {
        _logger = logger;
    }
    
    public async Task<ControllerSettings?> TryReadControllerSettings(string path)
    {
        try
        {
            // A path not ending in .json (any letter case) is treated as a directory holding
            // ControllerSettings.json.
            if (Path.GetExtension(path).ToLower() != ".json")
                path = Path.Join(path, "ControllerSettings.json");
            if (File.Exists(path))
            {
                var json = JsonNode.Parse(await File.ReadAllTextAsync(path));
                if (json == null)
                    return null;
                var controllerSettings = json["ProjectResources"];
                if (controllerSettings == null)
                    return null;
                var instrument = controllerSettings["InstrumentType"];
                var projectName = controllerSettings["project"];
                // Both keys must be present; Enum.Parse is case-sensitive here, so an unknown
                // instrument name throws and ends in the warning below.
                if (instrument is not null && projectName is not null)
                {
                    return new ControllerSettings
                    {
                        ProjectName = projectName!.ToString(),
                        Instrument = Enum.Parse<InstrumentType>(instrument!.ToString())
                    };
                }
            }
        }
        catch (Exception ex)
        {
            // Read, parse and enum failures are all logged and turned into a null result.
            _logger.LogWarning(ex, "Could not read controller settings from {FilePath}", path);
        }

        return null;
    }
}
