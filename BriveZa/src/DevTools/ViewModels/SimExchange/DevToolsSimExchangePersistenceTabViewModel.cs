/*
 * Writes the sim exchange's current configuration as JSON to its persistence file under the
 * settings folder, creating the folder when needed.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Input;
using ReactiveUI;
using MITEVEX.Engine.Exchanges.SimExchange;
using MITEVEX.Utilities;
using MITEVEX.Utilities.FilePathService;
using MITEVEX.ViewModels.Services;
using MITEVEX.WebService.Models;

namespace BriveZa.DevTools.ViewModels.SimExchange;

public class DevToolsSimExchangePersistenceTabViewModel
{
    private readonly IFilePathService _filePathService;

    public DevToolsSimExchangePersistenceTabViewModel(IFilePathService filePathService)
    {
        _filePathService = filePathService;

        SaveCurrentInstrumentsCommand = ReactiveCommand.CreateFromTask(SaveCurrentInstruments);
    }

    public ICommand SaveCurrentInstrumentsCommand { get; }

    private async Task SaveCurrentInstruments()
    {
        try
        {
            var exchangeBob = await DesktopServices.Subway.GetBob(
                ExchangeName.SimExchange,
                ExchangeSite.None,
                initAndCache: false);

            // Without a sim exchange the command does nothing, and nothing is logged.
            if (exchangeBob is not SimExchangeBob bob)
            {
                return;
            }

            var config = bob.GetCurrentSimExchangeConfig();
            var settingsFolder = _filePathService.GetSettingsFolder();
            var filePath = SimExchangePersistence.GetConfigFilePath(settingsFolder);
            var directory = Path.GetDirectoryName(filePath);

            // Path.GetDirectoryName gives null or empty for a bare file name or a root, and
            // CreateDirectory would reject those; for an existing folder it does nothing.
            if (!String.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var json = JsonSerializer.Serialize(config, SimExchangeBob.GetPersistenceJsonOptions());
            // Replaces any existing file at that path with the new content.
            await File.WriteAllTextAsync(filePath, json);
        }
        catch (Exception ex)
        {
            // Serialization or file errors are logged and swallowed; the user gets no status.
            await GlobalServices.Logger.Error(ex, nameof(SaveCurrentInstruments));
        }
    }
}
