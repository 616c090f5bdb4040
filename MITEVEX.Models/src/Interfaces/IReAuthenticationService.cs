/*
 * Requests re-authentication asynchronously, taking no arguments and returning no value.
 */
namespace MITEVEX.Models.Interfaces
{
    public interface IReAuthenticationService
    {
        Task RequestReAuthentication();
    }
}
