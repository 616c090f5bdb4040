using System.Threading.Tasks;

namespace MITEVEX.Engine.NewDelhi
{
    /// <summary>
    /// Hosts the NewDelhi REST and WebSocket API inside the program, started and stopped from the
    /// DevTools.
    /// </summary>
    public interface IAPISpietkop
    {
        Task StartAPI();

        /// <summary>
        /// Does nothing when the API is not running.
        /// </summary>
        void StopAPIIfItIsSet();

        /// <summary>
        /// Opens the running API in the system browser.
        /// </summary>
        void ViewSwagger();
    }
}
