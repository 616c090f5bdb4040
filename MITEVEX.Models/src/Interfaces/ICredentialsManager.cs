/*
 * Extends ICredentials with a setter for the signed-in IxnorenUser.
 */
using MITEVEX.WebService.Models;

namespace MITEVEX.Models.Interfaces
{
    public interface ICredentialsManager : ICredentials
    {
        void SetSignedInUser(IxnorenUser user);
    }
}
