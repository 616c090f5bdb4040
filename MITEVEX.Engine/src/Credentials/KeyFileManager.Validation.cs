using MITEVEX.Engine.Exchanges;
using MITEVEX.Models.DTO.Private;
using MITEVEX.Models.EngineModels;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Engine.Credentials
{
    /// <summary>
    /// Key validation goes through the exchange itself, so this part of the key file manager needs
    /// the engine's SubWay.
    /// </summary>
    public partial class KeyFileManager : IKeyFileManager
    {
        private readonly SubWay? _subWay;

        public KeyFileManager(ILogger logger, IEngineSettingsService engineSettingsService, SubWay subWay) : this(logger, engineSettingsService)
        {
            _subWay = subWay;
        }

        public Task<SWApiKeyValidationResultInfo> ValidateApiKey(ApiKeyFullDTO fullKey, ValidationParameters validationParameters)
        {
            var subWay = _subWay ?? throw new InvalidOperationException("Keys are validated through SubWay, which this key file manager was not given.");
            return subWay.ValidateFullApiKey(ToApiKey(fullKey), validationParameters);
        }
    }
}
