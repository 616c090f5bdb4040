using System.Security.Cryptography;
using System.Text;
using MITEVEX.WebService.Models;

namespace MITEVEX.Utilities
{
    /// <summary>
    /// Identifies this computer to the sign-in service by a SHA-256 hash of the machine details it
    /// asks for, so the same machine always gives the same id and nothing readable leaves it.
    /// </summary>
    public class DeviceIdBuilder : IDeviceIdBuilder
    {
        public Device GetCurrentDevice(DeviceComponents components)
        {
            var parts = new List<string>();
            if (components.MachineName)
                parts.Add(Environment.MachineName);
            if (components.UserName)
                parts.Add(Environment.UserName);
            if (components.OSDescription)
                parts.Add(System.Runtime.InteropServices.RuntimeInformation.OSDescription);
            if (components.ProcessorCount)
                parts.Add(Environment.ProcessorCount.ToString());

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)));
            return new Device
            {
                DeviceIdHash = Convert.ToHexString(hash),
                Components = components,
            };
        }
    }
}
