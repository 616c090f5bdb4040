/*
 * Constant API key and base address for Zerion API calls.
 */
namespace MITEVEX.Models.EngineModels.API
{
    public static class ZerionApiConfiguration
    {
        public const string ApiKey = "YOUR_ZERION_API_KEY";
        public const string LiveUrl = "https://api.zerion.io";
    }
}
