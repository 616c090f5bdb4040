/*
 * Returns the JsonError list for one API key unique id.
 */
using MITEVEX.Models.EngineModels;

namespace MITEVEX.Models.Interfaces
{
    public interface IJsonErrors
    {
        List<JsonError> GetJsonErrors(string apiKeyUniqueId);
    }
}
