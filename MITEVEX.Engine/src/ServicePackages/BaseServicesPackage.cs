/*
 * Bundles the logger, online monitor and buffer manager into one object, so a consumer can receive
 * all three shared services through a single constructor argument.
 */
using MITEVEX.Models.Interfaces;
using MITEVEX.Utilities;
using MITEVEX.Utilities.Buffers;

namespace MITEVEX.Engine.ServicePackages
{
    public class BaseServicesPackage : IEngineBaseServicesPackage
    {
        public ILogger Logger { get; }
        public OnlineMonitor OnlineMonitor { get; }
        public IBufferManager BufferManager { get; }

        public BaseServicesPackage(ILogger logger, OnlineMonitor onlineMonitor, IBufferManager bufferManager)
        {
            Logger = logger;
            OnlineMonitor = onlineMonitor;
            BufferManager = bufferManager;
        }
    }
}
