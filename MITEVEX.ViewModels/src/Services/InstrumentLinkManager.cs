/*
 * Gives each InstrumentLinkColor except White its own InstrumentSelectionService, all built on the
 * same subway, so callers that ask for the same colour share one service instance. White has no
 * service: GetService returns null for it, and the reverse lookup falls back to it. Dispose
 * disposes every service and empties the map, after which GetService returns null for every
 * colour.
 */
using MITEVEX.Core.ViewModels.ViewModels.Dashboards;
using MITEVEX.Models.Interfaces;
using System.Collections.Generic;

namespace MITEVEX.ViewModels.Services
{
    public class InstrumentLinkManager : IDisposable
    {
        /// <summary>
        /// Parameterless ctor for XAML Designer compatibility.
        /// Uses DesktopServices.Subway internally.
        /// </summary>
        public InstrumentLinkManager()
            : this(DesktopServices.Subway)
        {
        }
        /// <summary>
        /// Filled only in the constructor and emptied only by Dispose; no service is added or
        /// replaced in between.
        /// </summary>
        private readonly Dictionary<InstrumentLinkColor, InstrumentSelectionService> _colorServices = new();

        public InstrumentLinkManager(ISubWay subway)
        {
            // Create a service for each color except White
            foreach (InstrumentLinkColor color in Enum.GetValues<InstrumentLinkColor>())
            {
                if (color != InstrumentLinkColor.White)
                {
                    // One service per enum value that exists when the manager is built, so a
                    // colour added to the enum gets a service without changes here.
                    _colorServices[color] = new InstrumentSelectionService(subway);
                }
            }
        }

        /// <summary>
        /// A linear scan comparing references; a service that did not come from this manager, or
        /// any lookup after Dispose, maps to White.
        /// </summary>
        public InstrumentLinkColor GetColorForService(InstrumentSelectionService service)
        {
            foreach (var kvp in _colorServices)
            {
                if (kvp.Value == service)
                {
                    return kvp.Key;
                }
            }

            return InstrumentLinkColor.White; // Fallback
        }

        public InstrumentSelectionService? GetService(InstrumentLinkColor color)
        {
            if (color == InstrumentLinkColor.White)
            {
                return null;
            }

            // A non-White colour can still be missing after Dispose has cleared the map;
            // TryGetValue then yields null instead of throwing.
            return _colorServices.TryGetValue(color, out var service) ? service : null;
        }

        public void Dispose()
        {
            foreach (var service in _colorServices.Values)
            {
                service.Dispose();
            }
            _colorServices.Clear();
        }
    }
}
