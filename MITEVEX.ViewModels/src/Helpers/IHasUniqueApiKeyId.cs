/*
 * Exposes the unique identifier of the API key an object is tied to.
 */
namespace MITEVEX.ViewModels.Helpers;

public interface IHasUniqueApiKeyId
{
    string ApiKeyUniqueId { get; }
}
