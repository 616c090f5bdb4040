/*
 * Manages a key file: it can create, open, save, save under a new path, import from and close a
 * file, and add, update, validate and delete individual keys, along with per-key custom balances.
 * Validated, FilePath and a nullable KeyFileProperties describe the loaded file, and
 * OnKeyFileChanged subscribers get EventArgs callbacks. Keys are returned in several DTO shapes,
 * including one without the public and secret parts.
 */
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
    public interface IKeyFileManager
    {
        bool Validated { get; }

        string FilePath { get; }

        void SubscribeToOnKeyFileChanged(SWSubscribeType subscribeType, Func<EventArgs, Task> callback);

        KeyFileProperties? GetLoadedKeyFileProperties();

        Task SetMachineLock(bool isLocked);

        bool ValidatePassword(string passwordInput);

        List<RecentFileDTO> GetRecentFiles();

        void CloseFile();

        Task OpenKeyFile(string fullPath);

        /// <summary>
        /// uniqueKeyId is a list of key ids to import. optionalPassword defaults to null.
        /// </summary>
        Task<bool> ImportKeys(string filePath, List<string> uniqueKeyId, string? optionalPassword = null);

        Task SaveKeyFileAs(string path);

        /// <summary>
        /// Reads key DTOs from a file path without taking a path-less loaded state; the password is
        /// optional.
        /// </summary>
        Task<List<ApiKeyDTO>> GetKeyDTOsFrom(string filePath, string? optionalPassword = null);

        List<string> GetAvailableTags();

        List<ApiKeyDTO> GetLastLoaded();

        List<ApiKeyDTO> GetApiKeyDTOs();

        List<ApiKeyExcludingPublicAndSecret> GetApiKeyExclusingPublicAndSecretDTOs();

        List<ApiKeyFullDTO> GetApiKeyFullDTOs();

        IReadOnlyList<CustomBalanceDTO> GetCustomBalances(string apiKeyUniqueId);

        Task SaveCustomBalances(string apiKeyUniqueId, IReadOnlyCollection<CustomBalanceDTO> balances);

        Task SaveKeyFile();

        List<ApiKeyDTO> GetApiKeyDTOsByTag(string tag);

        Task<SWApiKeyValidationResultInfo> ValidateApiKey(ApiKeyFullDTO fullKey, ValidationParameters validationParameters);

        Task<ApiKeyFullDTO> AddKey(ApiKeyFullDTO key);

        Task UpdateKey(ApiKeyFullDTO key);

        Task New(string filePath);

        /// <summary>
        /// SetPassword takes only the new password, while UpdatePassword and RemovePassword also
        /// require the old one.
        /// </summary>
        Task SetPassword(string newPassword);

        Task UpdatePassword(string oldPassword, string newPassword);

        Task RemovePassword(string oldPassword);

        /// <summary>
        /// Takes the password directly and reports the outcome as a bool, unlike OpenKeyFile, which
        /// takes only a path.
        /// </summary>
        Task<bool> TryOpenKeyFile(string filePath, string password);

        bool DoesFileHavePassword(string filePath);

        Task DeleteKey(string uniqueId);
    }
}
