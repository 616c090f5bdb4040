/*
 * Holds one decrypted key file in memory and writes it back through SaveAndNotify after each
 * change to an open file. Opening reads the stored envelope and derives the AES key with PBKDF2
 * from the password and the stored salt, adding the machine and user names for a locked file. Only
 * when the tag checks out are the new content, password and flags swapped in under _lock. Each
 * change first checks through RequireOpenFile that a file is open, edits _content, then
 * re-encrypts the whole content with a fresh salt and nonce, writes the file and awaits every
 * subscriber. Opened and new paths go to the front of the recent-file list in the engine settings.
 */
using System.Security.Cryptography;
using System.Text;
using ConcurrentCollections;
using MITEVEX.Core.Utilities;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Credentials
{
    /// <summary>
    /// Keeps the user's exchange keys in one encrypted key file. The keys are sealed with AES-GCM
    /// under a key derived from the file's password (empty when it has none) and, when the file is
    /// locked to this machine, from the machine and user name too. One file is open at a time; its
    /// path heads the recent files in the engine settings.
    /// </summary>
    public partial class KeyFileManager
    {
        /// <summary>
        /// PBKDF2 rounds used for every key derivation, on open and on each save. The count is not
        /// stored in the envelope, so files only open with the same value.
        /// </summary>
        private const int Iterations = 100_000;
        /// <summary>
        /// Length cap of the recent-file list kept by RememberRecentFile.
        /// </summary>
        private const int MaxRecentFiles = 10;

        private readonly ILogger _logger;
        private readonly IEngineSettingsService _engineSettingsService;
        /// <summary>
        /// Callbacks awaited in turn by NotifyKeyFileChanged. It is a set, so subscribing the same
        /// delegate twice keeps it once.
        /// </summary>
        private readonly ConcurrentHashSet<Func<EventArgs, Task>> _onKeyFileChangedSubscribers = new();
        /// <summary>
        /// Taken around swaps of the open file's state and around encryption and the write to disk.
        /// Notifications run only after it is released, since C# allows no await inside a lock.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Decrypted keys and per-key custom balances of the open file. Open, New and CloseFile
        /// replace it whole.
        /// </summary>
        private KeyFileContent _content = new();
        /// <summary>
        /// The open file's password, empty for none. SaveAndNotify derives the key from it on each
        /// save, so a change takes effect on the next save.
        /// </summary>
        private string _password = string.Empty;
        private bool _machineLocked;
        /// <summary>
        /// Read from the envelope on open and written back on every save, so saving keeps the
        /// original creation time. New sets it to now.
        /// </summary>
        private DateTime _createdUtc;

        /// <summary>
        /// True from a successful open or New until CloseFile. RequireOpenFile and ValidatePassword
        /// both depend on it.
        /// </summary>
        public bool Validated { get; private set; }

        public string FilePath { get; private set; } = string.Empty;

        /// <summary>
        /// What the file holds once decrypted.
        /// </summary>
        private sealed class KeyFileContent
        {
            /// <summary>
            /// Keys are matched by UniqueId in add, update, delete, import and SetLastLoaded.
            /// </summary>
            public List<ApiKeyFullDTO> Keys { get; set; } = [];
            /// <summary>
            /// Keyed by a key's UniqueId. DeleteKey drops the entry along with the key, while
            /// SaveCustomBalances accepts any id.
            /// </summary>
            public Dictionary<string, List<CustomBalanceDTO>> CustomBalances { get; set; } = [];
        }

        /// <summary>
        /// The file as written to disk.
        /// </summary>
        private sealed class KeyFileEnvelope
        {
            /// <summary>
            /// Flags stored in plain next to the ciphertext, so DoesFileHavePassword can answer
            /// without decrypting.
            /// </summary>
            public bool PasswordProtected { get; set; }
            public bool MachineLocked { get; set; }
            public DateTime CreatedUtc { get; set; }
            /// <summary>
            /// Salt, nonce, tag and ciphertext are base64. TryDecrypt needs all four plus the
            /// password, and for a locked file the same machine and user name.
            /// </summary>
            public string Salt { get; set; } = string.Empty;
            public string Nonce { get; set; } = string.Empty;
            public string Tag { get; set; } = string.Empty;
            public string Data { get; set; } = string.Empty;
        }

        /// <summary>
        /// Built this way, the manager has no SubWay, so ValidateApiKey throws while everything
        /// else works.
        /// </summary>
        public KeyFileManager(ILogger logger, IEngineSettingsService engineSettingsService)
        {
            _logger = logger;
            _engineSettingsService = engineSettingsService;
        }

        /// <summary>
        /// Any type other than Subscribe removes the callback. Removing one that was never
        /// subscribed does nothing.
        /// </summary>
        public void SubscribeToOnKeyFileChanged(SWSubscribeType subscribeType, Func<EventArgs, Task> callback)
        {
            if (subscribeType == SWSubscribeType.Subscribe)
            {
                _onKeyFileChangedSubscribers.Add(callback);
            }
            else
            {
                _onKeyFileChangedSubscribers.TryRemove(callback);
            }
        }

        /// <summary>
        /// Null when no file is open. If the file has gone from disk, size is 0 and last-modified
        /// is default, while the key count and flags still come from memory.
        /// </summary>
        public KeyFileProperties? GetLoadedKeyFileProperties()
        {
            if (FilePath.Length == 0)
            {
                return null;
            }
            var exists = File.Exists(FilePath);
            return new KeyFileProperties
            {
                KeyFileName = Path.GetFileName(FilePath),
                KeyFileFullPath = FilePath,
                KeyFileSizeBytes = exists ? new FileInfo(FilePath).Length : 0,
                ApiKeyCount = _content.Keys.Count,
                IsPasswordProtected = _password.Length > 0,
                IsPCLocked = _machineLocked,
                LastModifiedUtc = exists ? File.GetLastWriteTimeUtc(FilePath) : default,
                CreatedUtc = _createdUtc
            };
        }

        /// <summary>
        /// Re-encrypts at once. Locking binds the file to this machine and user name; unlocking
        /// lets it open anywhere with the password alone.
        /// </summary>
        public Task SetMachineLock(bool isLocked)
        {
            RequireOpenFile();
            _machineLocked = isLocked;
            return SaveAndNotify();
        }

        /// <summary>
        /// False while no file is open. Null input counts as empty, so on a file without a password
        /// both "" and null match. FixedTimeEquals returns false for byte arrays of different
        /// lengths.
        /// </summary>
        public bool ValidatePassword(string passwordInput)
        {
            return Validated && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(passwordInput ?? string.Empty), Encoding.UTF8.GetBytes(_password));
        }

        /// <summary>
        /// The recent key files that still exist, newest first.
        /// </summary>
        public List<RecentFileDTO> GetRecentFiles()
        {
            // The order comes from RememberRecentFile. Paths missing on disk are skipped here but
            // stay in the settings, and the times are local write times.
            return _engineSettingsService.GetEngineSettingsClone().RecentApiKeyFilePaths
                .Where(File.Exists)
                .Select(path => new RecentFileDTO(Path.GetFileName(path), path, File.GetLastWriteTime(path)))
                .ToList();
        }

        public void CloseFile()
        {
            // Resets state under the lock. The notification afterwards is not awaited, so
            // CloseFile returns before subscribers finish, and their errors only reach the log.
            lock (_lock)
            {
                _content = new KeyFileContent();
                _password = string.Empty;
                _machineLocked = false;
                FilePath = string.Empty;
                Validated = false;
            }
            _ = NotifyKeyFileChanged();
        }

        /// <summary>
        /// Opens a file that has no password. A file with one needs TryOpenKeyFile.
        /// </summary>
        public async Task OpenKeyFile(string fullPath)
        {
            // Fails for a file with a password, and for a locked file opened on another machine or
            // by another user.
            if (!await TryOpenKeyFile(fullPath, string.Empty))
            {
                throw new CryptographicException($"The key file {fullPath} could not be opened without a password.");
            }
        }

        /// <summary>
        /// False when the password (or the machine, for a locked file) does not open the file.
        /// </summary>
        public async Task<bool> TryOpenKeyFile(string filePath, string password)
        {
            // Throws, rather than returning false, when the file is missing, is not an envelope,
            // or has base64 fields that cannot be decoded.
            var envelope = ReadEnvelope(filePath);
            // Decryption runs before the lock, so a wrong password leaves the currently open file
            // and its state untouched.
            if (!TryDecrypt(envelope, password ?? string.Empty, out var content))
            {
                return false;
            }
            lock (_lock)
            {
                _content = content;
                _password = password ?? string.Empty;
                _machineLocked = envelope.MachineLocked;
                _createdUtc = envelope.CreatedUtc;
                FilePath = filePath;
                Validated = true;
            }
            // The path is recorded in the settings only after a successful open.
            RememberRecentFile(filePath);
            await NotifyKeyFileChanged();
            return true;
        }

        /// <summary>
        /// Reads only the plain flag. A locked file without a password reports false, yet still
        /// needs the same machine and user to open.
        /// </summary>
        public bool DoesFileHavePassword(string filePath) => ReadEnvelope(filePath).PasswordProtected;

        /// <summary>
        /// Starts a new, empty key file without a password and opens it.
        /// </summary>
        public async Task New(string filePath)
        {
            // Nothing is read from filePath. The save below overwrites any file already at that
            // path.
            lock (_lock)
            {
                _content = new KeyFileContent();
                _password = string.Empty;
                _machineLocked = false;
                _createdUtc = DateTime.UtcNow;
                FilePath = filePath;
                Validated = true;
            }
            RememberRecentFile(filePath);
            await SaveAndNotify();
        }

        /// <summary>
        /// FilePath changes before saving, so later saves go to the new path and the old file stays
        /// as it was last saved.
        /// </summary>
        public async Task SaveKeyFileAs(string path)
        {
            RequireOpenFile();
            FilePath = path;
            RememberRecentFile(path);
            await SaveAndNotify();
        }

        public Task SaveKeyFile()
        {
            RequireOpenFile();
            return SaveAndNotify();
        }

        /// <summary>
        /// Only for a file that has no password. A file with one goes through UpdatePassword, which
        /// checks the old password.
        /// </summary>
        public Task SetPassword(string newPassword)
        {
            RequireOpenFile();
            if (_password.Length > 0)
            {
                throw new InvalidOperationException("The key file already has a password.");
            }
            _password = newPassword;
            return SaveAndNotify();
        }

        /// <summary>
        /// RequirePassword accepts "" when the file has no password, so this can also set a first
        /// password.
        /// </summary>
        public Task UpdatePassword(string oldPassword, string newPassword)
        {
            RequirePassword(oldPassword);
            _password = newPassword;
            return SaveAndNotify();
        }

        public Task RemovePassword(string oldPassword)
        {
            RequirePassword(oldPassword);
            // The file stays encrypted, now under a key derived from the empty string, plus the
            // machine and user names when locked.
            _password = string.Empty;
            return SaveAndNotify();
        }

        /// <summary>
        /// Reads another file without opening it; the open file, the settings and the subscribers
        /// are not touched. A wrong password throws here, whereas ImportKeys returns false.
        /// </summary>
        public async Task<List<ApiKeyDTO>> GetKeyDTOsFrom(string filePath, string? optionalPassword = null)
        {
            return TryDecrypt(ReadEnvelope(filePath), optionalPassword ?? string.Empty, out var content)
                ? content.Keys.Select(ToApiKeyDTO).ToList()
                : throw new CryptographicException($"The key file {filePath} could not be opened.");
        }

        /// <summary>
        /// Copies the chosen keys, with their custom balances, from another key file into this one.
        /// A key already here under the same id is replaced.
        /// </summary>
        public async Task<bool> ImportKeys(string filePath, List<string> uniqueKeyId, string? optionalPassword = null)
        {
            // Throws when no file is open, before the other file is read.
            RequireOpenFile();
            if (!TryDecrypt(ReadEnvelope(filePath), optionalPassword ?? string.Empty, out var other))
            {
                return false;
            }
            lock (_lock)
            {
                // Ids that the other file lacks are skipped. Example: importing "a" when "a" is
                // already here removes it and appends the imported copy, so it moves to the end of
                // the list.
                foreach (var key in other.Keys.Where(x => uniqueKeyId.Contains(x.UniqueId)))
                {
                    _content.Keys.RemoveAll(x => x.UniqueId == key.UniqueId);
                    _content.Keys.Add(key);
                    // When the other file has no balances for the key, any balances already stored
                    // here under that id are kept.
                    if (other.CustomBalances.TryGetValue(key.UniqueId, out var balances))
                    {
                        _content.CustomBalances[key.UniqueId] = balances;
                    }
                }
            }
            await SaveAndNotify();
            return true;
        }

        public List<string> GetAvailableTags()
        {
            lock (_lock)
            {
                // Each tag from all keys' Groups appears once, sorted by the default string order.
                return _content.Keys.SelectMany(x => x.Groups).Distinct().Order().ToList();
            }
        }

        public List<ApiKeyDTO> GetLastLoaded()
        {
            lock (_lock)
            {
                return _content.Keys.Where(x => x.LastLoaded == true).Select(ToApiKeyDTO).ToList();
            }
        }

        /// <summary>
        /// Marks exactly the given keys as the ones loaded last.
        /// </summary>
        public Task SetLastLoaded(List<ApiKeyDTO> loadedKeys)
        {
            // Keys not in loadedKeys become false, and ids in loadedKeys that the file lacks are
            // ignored. Example: keys a, b, c with loadedKeys [b, x] give a false, b true, c false.
            RequireOpenFile();
            lock (_lock)
            {
                var loadedIds = loadedKeys.Select(x => x.UniqueId).ToHashSet();
                foreach (var key in _content.Keys)
                {
                    key.LastLoaded = loadedIds.Contains(key.UniqueId);
                }
            }
            return SaveAndNotify();
        }

        public List<ApiKeyDTO> GetApiKeyDTOs()
        {
            lock (_lock)
            {
                return _content.Keys.Select(ToApiKeyDTO).ToList();
            }
        }

        public List<ApiKeyDTO> GetApiKeyDTOsByTag(string tag)
        {
            lock (_lock)
            {
                return _content.Keys.Where(x => x.Groups.Contains(tag)).Select(ToApiKeyDTO).ToList();
            }
        }

        /// <summary>
        /// Leaves out Id, Secret and ThirdEntry. Groups is copied into a new list, so callers
        /// cannot change the stored one.
        /// </summary>
        public List<ApiKeyExcludingPublicAndSecret> GetApiKeyExclusingPublicAndSecretDTOs()
        {
            lock (_lock)
            {
                return _content.Keys.Select(x => new ApiKeyExcludingPublicAndSecret
                {
                    UniqueId = x.UniqueId,
                    ExchangeName = x.ExchangeName,
                    Site = x.Site,
                    AccountName = x.AccountName,
                    ServerIpAddress = x.ServerIpAddress,
                    Name = x.Name,
                    Description = x.Description,
                    Groups = x.Groups.ToList(),
                    Permissions = x.Permissions,
                    Created = x.Created,
                    Expiry = x.Expiry,
                    UserID = x.UserID,
                    Valid = x.Valid,
                    ValidationError = x.ValidationError,
                    LastLoaded = x.LastLoaded
                }).ToList();
            }
        }

        public List<ApiKeyFullDTO> GetApiKeyFullDTOs()
        {
            lock (_lock)
            {
                // with makes a shallow copy of each record. Groups gets its own list; other
                // reference members stay shared with the stored key.
                return _content.Keys.Select(x => x with { Groups = x.Groups.ToList() }).ToList();
            }
        }

        /// <summary>
        /// The keys with their credentials, as the engine loads accounts from them.
        /// </summary>
        public List<ApiKey> GetKeys()
        {
            // Read under the lock because ToApiKey reads _content.CustomBalances.
            lock (_lock)
            {
                return _content.Keys.Select(ToApiKey).ToList();
            }
        }

        public IReadOnlyList<CustomBalanceDTO> GetCustomBalances(string apiKeyUniqueId)
        {
            lock (_lock)
            {
                // Returns a new list each call, and an empty one for an unknown id.
                return _content.CustomBalances.TryGetValue(apiKeyUniqueId, out var balances) ? balances.ToList() : [];
            }
        }

        public Task SaveCustomBalances(string apiKeyUniqueId, IReadOnlyCollection<CustomBalanceDTO> balances)
        {
            RequireOpenFile();
            lock (_lock)
            {
                // Replaces the whole list for the id, and the id need not belong to a stored key.
                _content.CustomBalances[apiKeyUniqueId] = balances.ToList();
            }
            return SaveAndNotify();
        }

        /// <summary>
        /// A key without an id gets a new one; the key as stored is returned.
        /// </summary>
        public async Task<ApiKeyFullDTO> AddKey(ApiKeyFullDTO key)
        {
            RequireOpenFile();
            // ApiKeyFullDTO is a record, so the caller's object keeps its values. A new id is a
            // GUID in "N" form, 32 hex digits with no hyphens, and a given Created is kept.
            var stored = key with
            {
                UniqueId = string.IsNullOrEmpty(key.UniqueId) ? Guid.NewGuid().ToString("N") : key.UniqueId,
                Created = key.Created ?? DateTime.UtcNow
            };
            lock (_lock)
            {
                // A duplicate id throws before anything is stored or saved.
                if (_content.Keys.Any(x => x.UniqueId == stored.UniqueId))
                {
                    throw new InvalidOperationException($"The key file already holds a key with id {stored.UniqueId}.");
                }
                _content.Keys.Add(stored);
            }
            await SaveAndNotify();
            return stored;
        }

        /// <summary>
        /// Replaces the entry with key exactly as given, every field included. Custom balances stay
        /// untouched.
        /// </summary>
        public Task UpdateKey(ApiKeyFullDTO key)
        {
            RequireOpenFile();
            lock (_lock)
            {
                var index = _content.Keys.FindIndex(x => x.UniqueId == key.UniqueId);
                if (index < 0)
                {
                    throw new KeyNotFoundException($"The key file holds no key with id {key.UniqueId}.");
                }
                _content.Keys[index] = key;
            }
            return SaveAndNotify();
        }

        /// <summary>
        /// Its custom balances go with it. An unknown id changes nothing but still saves and
        /// notifies.
        /// </summary>
        public Task DeleteKey(string uniqueId)
        {
            RequireOpenFile();
            lock (_lock)
            {
                _content.Keys.RemoveAll(x => x.UniqueId == uniqueId);
                _content.CustomBalances.Remove(uniqueId);
            }
            return SaveAndNotify();
        }

        /// <summary>
        /// An instance method because balances come from the open file. UserID null becomes 0, and
        /// balances are serialized to a string, or null when the id has none. ValidateApiKey also
        /// uses it for keys that may not be stored here, which then carry no balances.
        /// </summary>
        private ApiKey ToApiKey(ApiKeyFullDTO key) => new()
        {
            UniqueId = key.UniqueId,
            ExchangeName = key.ExchangeName,
            Site = key.Site,
            AccountName = key.AccountName,
            ServerIpAddress = key.ServerIpAddress,
            Id = key.Id,
            Secret = key.Secret,
            ThirdEntry = key.ThirdEntry,
            UserID = key.UserID ?? 0,
            CustomBalances = _content.CustomBalances.TryGetValue(key.UniqueId, out var balances) ? SWSerializer.Serialize(balances) : null
        };

        /// <summary>
        /// Identifying fields only; no credentials.
        /// </summary>
        private static ApiKeyDTO ToApiKeyDTO(ApiKeyFullDTO key) => new()
        {
            UniqueId = key.UniqueId,
            ExchangeName = key.ExchangeName,
            Site = key.Site,
            AccountName = key.AccountName,
            ServerIpAddress = key.ServerIpAddress
        };

        private void RequireOpenFile()
        {
            if (!Validated)
            {
                throw new InvalidOperationException("No key file is open.");
            }
        }

        /// <summary>
        /// Checks for an open file first, so UpdatePassword and RemovePassword throw
        /// InvalidOperationException when none is open.
        /// </summary>
        private void RequirePassword(string password)
        {
            RequireOpenFile();
            if (!ValidatePassword(password))
            {
                throw new UnauthorizedAccessException("The key file password is not correct.");
            }
        }

        /// <summary>
        /// Example: with A..J stored, opening B gives B, A, C..J, while opening a new K gives K,
        /// A..I and drops J. Paths are compared after GetFullPath, with ordinal comparison.
        /// </summary>
        private void RememberRecentFile(string filePath)
        {
            var settings = _engineSettingsService.GetEngineSettingsClone();
            var fullPath = Path.GetFullPath(filePath);
            // The last opened file also becomes ApiKeyFilePath, and the edited settings are
            // written back through UpdateTo.
            settings.ApiKeyFilePath = fullPath;
            settings.RecentApiKeyFilePaths = settings.RecentApiKeyFilePaths
                .Where(x => !string.Equals(Path.GetFullPath(x), fullPath, StringComparison.Ordinal))
                .Prepend(fullPath)
                .Take(MaxRecentFiles)
                .ToList();
            _engineSettingsService.UpdateTo(settings);
        }

        private async Task SaveAndNotify()
        {
            // Serializing, encrypting and writing all happen under the lock, so a concurrent
            // change cannot land between serializing _content and writing it.
            lock (_lock)
            {
                // A fresh salt and nonce on every save give each save its own derived key and
                // nonce.
                var salt = RandomNumberGenerator.GetBytes(16);
                // MaxSize gives a 12-byte nonce, and the tag below gets 16 bytes.
                var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
                var tag = new byte[AesGcm.TagByteSizes.MaxSize];
                var plain = Encoding.UTF8.GetBytes(SWSerializer.Serialize(_content));
                // GCM ciphertext is exactly as long as the plaintext.
                var cipher = new byte[plain.Length];
                using (var aes = new AesGcm(DeriveKey(_password, salt, _machineLocked), tag.Length))
                {
                    aes.Encrypt(nonce, plain, cipher, tag);
                }
                var envelope = new KeyFileEnvelope
                {
                    PasswordProtected = _password.Length > 0,
                    MachineLocked = _machineLocked,
                    CreatedUtc = _createdUtc,
                    Salt = Convert.ToBase64String(salt),
                    Nonce = Convert.ToBase64String(nonce),
                    Tag = Convert.ToBase64String(tag),
                    Data = Convert.ToBase64String(cipher)
                };
                // Creates a missing folder. A bare file name has no folder part and is written
                // relative to the current directory.
                var directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                File.WriteAllText(FilePath, SWSerializer.Serialize(envelope));
            }
            // Awaited only after the lock is released.
            await NotifyKeyFileChanged();
        }

        private static KeyFileEnvelope ReadEnvelope(string filePath)
        {
            // Throws when the file does not exist or cannot be read. A body that deserializes to
            // null raises InvalidDataException.
            return SWSerializer.Deserialize<KeyFileEnvelope>(File.ReadAllText(filePath))
                   ?? throw new InvalidDataException($"{filePath} is not a key file.");
        }

        private static bool TryDecrypt(KeyFileEnvelope envelope, string password, out KeyFileContent content)
        {
            // Set before the try so the out parameter is assigned on every path.
            content = new KeyFileContent();
            try
            {
                var cipher = Convert.FromBase64String(envelope.Data);
                var tag = Convert.FromBase64String(envelope.Tag);
                var plain = new byte[cipher.Length];
                // The key comes from the stored salt and lock flag, and the stored tag's length
                // sets the AesGcm tag size.
                using (var aes = new AesGcm(DeriveKey(password, Convert.FromBase64String(envelope.Salt), envelope.MachineLocked), tag.Length))
                {
                    // Decrypt throws a CryptographicException when the tag does not match, as with
                    // a wrong password, machine or user.
                    aes.Decrypt(Convert.FromBase64String(envelope.Nonce), cipher, tag, plain);
                }
                // A null deserialization becomes empty content.
                content = SWSerializer.Deserialize<KeyFileContent>(Encoding.UTF8.GetString(plain)) ?? new KeyFileContent();
                return true;
            }
            catch (CryptographicException)
            {
                // Only cryptographic failures turn into false; bad base64 and other errors
                // propagate.
                return false;
            }
        }

        private static byte[] DeriveKey(string password, byte[] salt, bool machineLocked)
        {
            // Example: password "pw" on machine M for user U gives "pw|M|U". A locked file without
            // a password uses "|M|U".
            var secret = machineLocked ? $"{password}|{Environment.MachineName}|{Environment.UserName}" : password;
            // 32 bytes make an AES-256 key.
            return Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret), salt, Iterations, HashAlgorithmName.SHA256, 32);
        }

        private async Task NotifyKeyFileChanged()
        {
            // Subscribers run one after another. One that throws is logged and the rest still run.
            foreach (var subscriber in _onKeyFileChangedSubscribers)
            {
                try
                {
                    await subscriber(EventArgs.Empty);
                }
                catch (Exception exception)
                {
                    await _logger.Error(exception, nameof(NotifyKeyFileChanged));
                }
            }
        }
    }
}
