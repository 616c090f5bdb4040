
/*
 * Cache contract covering initialization and an asynchronous check of a public key.
 */
namespace MITEVEX.WebService.Models
{
    public interface IApiKeyCache
    {
        Task<bool> VerifyPublicKeyAsync(string key);
        Task Initialize();
    }
}
