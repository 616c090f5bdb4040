/*
 * Keeps the engine settings in memory, loading them from the settings file at construction and
 * writing them back on each update. Telegram secrets are stored in the file only as an
 * AES-encrypted byte array. SetTelegramSecrets decrypts them after loading, and
 * SetTelegramSecretsEncrypted re-encrypts them before saving, both using a key hashed from the
 * same constant. UpdateTo replaces the stored object, saves it and queues a copy on a buffer whose
 * consumer, NotifySettingsChanged, forwards it to every subscribed callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Engine.Utilities;
using MITEVEX.Models.DTO.Settings;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities.Buffers;
using MITEVEX.Utilities.FilePathService;

namespace MITEVEX.Engine.Settings
{
    public class EngineSettingsService : IEngineSettingsService
    {
        /// <summary>
        /// The UTF-8 bytes of this value are hashed with SHA-256 to give the 32-byte AES key for
        /// both decrypting and encrypting the Telegram secrets, so both directions depend on this
        /// one value.
        /// </summary>
        private const string TelGramKey = "<TELEGRAM_SECRETS_KEY>";
        private ILogger _logger { get; }
        
        /// <summary>
        /// Callbacks run by NotifySettingsChanged; because this is a set, registering the same
        /// delegate twice has no extra effect.
        /// </summary>
        private readonly ConcurrentHashSet<Func<EngineSettingsDTO, Task>> _onSettingsChangedSubscribers = new();
        
        private IFilePathService _filePathservice;
        private EngineSettingsDTO _engineSettings;
        
        private SWBuffer<EngineSettingsDTO> _onSettingsChangedBuffer;

        private readonly IBufferManager _bufferManager;

        public EngineSettingsService(IFilePathService filePathService, ILogger logger, IBufferManager bufferManager)
        {
            _bufferManager = bufferManager;
            _logger = logger;
            // The logger and buffer manager are stored before this check, but everything below
            // needs the file path service.
            if( filePathService == null )
            {
                throw new ArgumentException("IFilePathService cannot be null");
            }

            _filePathservice = filePathService;

            var settingsFilePath = _filePathservice.GetEngineSettingsFilePath();

            if (File.Exists(settingsFilePath))
            {
                var serializedSettings = File.ReadAllText(settingsFilePath);
                var engineSettings = SWSerializer.Deserialize<EngineSettingsDTO>(serializedSettings);
                // Runs before the null check because it returns early on its own when
                // deserialization gave null.
                MigrateTelegramEnabled(serializedSettings, engineSettings);

                if (engineSettings == null)
                {
                    try
                    {
                        // Replace changes every ".json" in the path, so settings.json becomes
                        // settings_backup.json. File.Copy does not overwrite, so an existing
                        // backup makes it throw, and the catch then skips the copy.
                        var copyPath = settingsFilePath.Replace(".json", "_backup.json");
                        _logger.Debug($"There was an error reading the settings file. It should be backed up to {copyPath}");
                        File.Copy(settingsFilePath, copyPath);
                    }
                    catch
                    {
                        //ignore
                    }
                    engineSettings = new EngineSettingsDTO();
                }

                _engineSettings = engineSettings;
                // Fills TelegramSecrets from the encrypted bytes read from the file. When the file
                // is missing this step is skipped and TelegramSecrets is left as the new DTO sets
                // it.
                SetTelegramSecrets(_engineSettings);
            }
            else
            {
                _logger.Debug($"Could not find settings file at {settingsFilePath}");
                _engineSettings = new EngineSettingsDTO();
            }

            // Created last; Save enqueues on this buffer, and each queued item is handed to
            // NotifySettingsChanged.
            _onSettingsChangedBuffer = _bufferManager.CreateAllItemsBuffer<EngineSettingsDTO>(NotifySettingsChanged, "OnEngineSettingsChanged");
        }

        /// <summary>
        /// Any exception while decrypting or deserializing leaves an empty TelegramBotSecrets
        /// instead of propagating.
        /// </summary>
        private void SetTelegramSecrets(EngineSettingsDTO engineSettings)
        {
            try
            {
                
                byte[] key;
                using (var sha256 = SHA256.Create())
                {
                    key = sha256.ComputeHash(Encoding.UTF8.GetBytes(TelGramKey));
                }
                var serializedTelegramSecrets = EngineUtils.AesDecrypt(engineSettings.TelegramSecretsEncrpted, key);
                var telegramSecrets = SWSerializer.Deserialize<TelegramBotSecrets>(serializedTelegramSecrets);

                engineSettings.TelegramSecrets = telegramSecrets ?? new();
            }
            catch
            {
                engineSettings.TelegramSecrets = new();
            }
        }
        
        /// <summary>
        /// The try block has no await, so even when the caller does not await this method, the
        /// encrypted bytes are assigned before the call returns. On failure, the encrypted field
        /// becomes a zero-filled 192-byte array and the error is logged.
        /// </summary>
        private async Task SetTelegramSecretsEncrypted(EngineSettingsDTO engineSettings)
        {
            try
            {
                
                byte[] key;
                using (var sha256 = SHA256.Create())
                {
                    key = sha256.ComputeHash(Encoding.UTF8.GetBytes(TelGramKey));
                }
                
                
                var serializedTelegramSecrets = SWSerializer.Serialize(engineSettings.TelegramSecrets);
                                
                engineSettings.TelegramSecretsEncrpted = EngineUtils.AesEncrypt(serializedTelegramSecrets, key);

            }
            catch (Exception e)
            {
                engineSettings.TelegramSecretsEncrpted=new byte[192];
                await _logger.Error(e);
            }
        }
        
        public string GetUserBaseCurrency()
        {
            return _engineSettings.UserBaseCurrency;
        }

        /// <summary>
        /// Returns a copy whose lists and byte array are new instances, so callers can edit them
        /// without touching the stored settings. Null lists or secrets come back empty rather than
        /// null.
        /// </summary>
        public EngineSettingsDTO GetEngineSettingsClone()
        {
            var telegramSecrets = _engineSettings.TelegramSecrets ?? new TelegramBotSecrets();
            var result = _engineSettings with
            {
                RecentApiKeyFilePaths = (_engineSettings.RecentApiKeyFilePaths ?? new List<string>()).ToList()
            };

            result.TelegramSecrets = telegramSecrets with
            {
                AuthorizedUsers = (telegramSecrets.AuthorizedUsers ?? new List<TelegramUser>()).ToList(),
                KnownChatIds = (telegramSecrets.KnownChatIds ?? new List<long>()).ToList()
            };
            result.TelegramSecretsEncrpted = _engineSettings.TelegramSecretsEncrpted?.ToArray() ?? Array.Empty<byte>();

            return result;
        }

        /// <summary>
        /// Sets TelegramEnabled only when it is false after deserialization, taking the boolean
        /// from TelegramSettings.Enabled in the raw JSON. For example, a file with
        /// {"TelegramSettings":{"Enabled":true}} yields TelegramEnabled = true. A non-boolean
        /// Enabled, or text that fails to parse, leaves it unchanged.
        /// </summary>
        private static void MigrateTelegramEnabled(string serializedSettings, EngineSettingsDTO settings)
        {
            if (settings == null || settings.TelegramEnabled)
            {
                return;
            }

            try
            {
                using var document = JsonDocument.Parse(serializedSettings);
                if (document.RootElement.TryGetProperty("TelegramSettings", out var telegramSettings) &&
                    telegramSettings.TryGetProperty("Enabled", out var enabled) &&
                    (enabled.ValueKind == JsonValueKind.True || enabled.ValueKind == JsonValueKind.False))
                {
                    settings.TelegramEnabled = enabled.GetBoolean();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stores the caller's object itself rather than a copy, so later changes made by the
        /// caller reach the stored settings. If Save throws, the new settings stay in memory, no
        /// notification is queued and false is returned.
        /// </summary>
        public bool UpdateTo(EngineSettingsDTO newEngineSettings)
        {
            try
            {
                _engineSettings = newEngineSettings;
                SetTelegramSecretsEncrypted(_engineSettings);
                Save();
                return true;
            }
            catch (Exception e)
            {
                _logger?.Error(e);
                return false;
            }
        }

        private void Save()
        {
            // Rewrites the whole file with the current settings, including the encrypted secrets
            // assigned just before in UpdateTo.
            var settings = SWSerializer.Serialize(_engineSettings);
            File.WriteAllText(_filePathservice.GetEngineSettingsFilePath(), settings);
            // Queues a copy made with `with`, so subscribers receive a record instance separate
            // from the stored one.
            _onSettingsChangedBuffer.Enqueue(_engineSettings with {});
        }


        /// <summary>
        /// Returns whether the set changed: false when subscribing a delegate that is already
        /// present or unsubscribing one that is not.
        /// </summary>
        public bool SubscribeToSettingsChanged( SWSubscribeType subscribeType, Func<EngineSettingsDTO, Task> callback) 
        {
            return subscribeType == SWSubscribeType.subscribe
                ? _onSettingsChangedSubscribers.Add(callback)
                : _onSettingsChangedSubscribers.TryRemove(callback);
        }

        /// <summary>
        /// Awaits subscribers one at a time; an exception from one is logged and the rest still
        /// run.
        /// </summary>
        private async Task NotifySettingsChanged(EngineSettingsDTO dto)
        {
            foreach (var subscriber in _onSettingsChangedSubscribers)
            {
                try
                {
                    await subscriber(dto);
                }
                catch( Exception e)
                {
                    await _logger.Error(e);
                }
            }
        }
    }
}
