/*
 * Keeps Telegram settings in a file of their own, loading them at construction and rewriting the
 * file on each update. When that file does not exist yet, the settings are taken from the
 * TelegramSettings section of the engine settings file and written straight to the new file.
 * Settings pass through TelegramSettingsDTO.NormalizeTradePresets both on load and on update. Each
 * successful update queues a copy on a buffer whose consumer calls every subscriber in turn.
 */
using System.Text.Json;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Settings;

public class TelegramSettingsService : ITelegramSettingsService
{
    private readonly IFilePathService _filePathService;
    private readonly ILogger _logger;
    private readonly ConcurrentHashSet<Func<TelegramSettingsDTO, Task>> _subscribers = new();
    private readonly SWBuffer<TelegramSettingsDTO> _onSettingsChangedBuffer;
    private TelegramSettingsDTO _settings;

    public TelegramSettingsService(IFilePathService filePathService, ILogger logger, IBufferManager bufferManager)
    {
        _filePathService = filePathService;
        _logger = logger;

        var settingsPath = _filePathService.GetTelegramSettingsFilePath();
        if (File.Exists(settingsPath))
        {
            try
            {
                // A null deserialization result becomes default settings; a read or parse
                // exception is logged and also gives defaults.
                _settings = SWSerializer.Deserialize<TelegramSettingsDTO>(File.ReadAllText(settingsPath)) ?? new();
            }
            catch (Exception e)
            {
                _logger.Error(e);
                _settings = new();
            }
        }
        else
        {
            _settings = LoadLegacyEngineTelegramSettings();
            try
            {
                // If this write succeeds, later starts read the new file and no longer consult the
                // legacy section; a write failure is only logged.
                File.WriteAllText(settingsPath, SWSerializer.Serialize(_settings));
            }
            catch (Exception e)
            {
                _logger.Error(e);
            }
        }

        _settings = TelegramSettingsDTO.NormalizeTradePresets(_settings);

        _onSettingsChangedBuffer = bufferManager.CreateAllItemsBuffer<TelegramSettingsDTO>(
            NotifySettingsChanged,
            "OnTelegramSettingsChanged");
    }

    /// <summary>
    /// Returns defaults when the engine file or its TelegramSettings property is missing, or when
    /// reading fails. It uses JsonSerializer with default options rather than SWSerializer, so
    /// property names must match in case.
    /// </summary>
    private TelegramSettingsDTO LoadLegacyEngineTelegramSettings()
    {
        try
        {
            var legacyPath = _filePathService.GetEngineSettingsFilePath();
            if (File.Exists(legacyPath))
            {
                using var document = JsonDocument.Parse(File.ReadAllText(legacyPath));
                if (document.RootElement.TryGetProperty("TelegramSettings", out var telegramSettings))
                {
                    return JsonSerializer.Deserialize<TelegramSettingsDTO>(telegramSettings.GetRawText()) ?? new();
                }
            }
        }
        catch (Exception e)
        {
            _logger.Error(e);
        }

        return new();
    }

    public TelegramSettingsDTO GetTelegramSettingsClone()
    {
        return _settings with { };
    }

    /// <summary>
    /// Normalizes before storing, so the file and subscribers both see normalized presets. If the
    /// write throws, the new settings stay in memory, nothing is queued and false is returned.
    /// </summary>
    public bool UpdateTo(TelegramSettingsDTO settings)
    {
        try
        {
            _settings = TelegramSettingsDTO.NormalizeTradePresets(settings);
            File.WriteAllText(_filePathService.GetTelegramSettingsFilePath(), SWSerializer.Serialize(_settings));
            _onSettingsChangedBuffer.Enqueue(GetTelegramSettingsClone());
            return true;
        }
        catch (Exception e)
        {
            _logger.Error(e);
            return false;
        }
    }

    public bool SubscribeToSettingsChanged(SWSubscribeType subscribeType, Func<TelegramSettingsDTO, Task> callback)
    {
        return subscribeType == SWSubscribeType.subscribe ? _subscribers.Add(callback) : _subscribers.TryRemove(callback);
    }

    /// <summary>
    /// Runs callbacks one after another; one that throws is logged without stopping the others.
    /// </summary>
    private async Task NotifySettingsChanged(TelegramSettingsDTO settings)
    {
        foreach (var subscriber in _subscribers)
        {
            try
            {
                await subscriber(settings);
            }
            catch (Exception e)
            {
                await _logger.Error(e);
            }
        }
    }
}
