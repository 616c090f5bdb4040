/*
 * Declares the logger, online monitor and buffer manager as get-only properties, which the
 * exchange package interface extends.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.ServicePackages
{
    /// <summary>
    /// The services every package carries.
    /// </summary>
    public interface IEngineBaseServicesPackage
    {
        ILogger Logger { get; }
        OnlineMonitor OnlineMonitor { get; }
        IBufferManager BufferManager { get; }
    }
}
