using MITEVEX.WebService.Models;

namespace MITEVEX.Engine.NewDelhi
{
    /// <summary>
    /// Registers a client's NewDelhi signing key with the sign-in web service.
    /// </summary>
    public interface INewDelhiClientKeyRegistrar
    {
        Task RegisterAsync(NewDelhiClientKeyRegistrationRequest request, CancellationToken cancellationToken = default);
    }
}
