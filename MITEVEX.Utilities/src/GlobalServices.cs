using Microsoft.Extensions.DependencyInjection;
using MITEVEX.Models.Interfaces;

namespace MITEVEX.Utilities
{
    /// <summary>
    /// The services every part reaches without injection, resolved once from the program's service
    /// provider. Program-specific holders (DesktopServices) derive from it and add their own.
    /// </summary>
    public class GlobalServices
    {
        private static IServiceProvider? _serviceProvider;
        private static ILogger? _logger;

        public static void Initialize(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            _logger = serviceProvider.GetRequiredService<ILogger>();
        }

        public static void ThrowExceptionIfNotInitialized()
        {
            if (_serviceProvider is null)
                throw new InvalidOperationException("GlobalServices.Initialize has not been called.");
        }

        public static ILogger Logger
        {
            get
            {
                ThrowExceptionIfNotInitialized();
                return _logger!;
            }
        }
    }
}
